/*
 * Builds the display record for one quota window from a Quota. UsageFormat supplies the percent,
 * level, time-left and reset texts, and a null quota becomes a NaN value.
 */
using Estaleiro.Core.Usage;

namespace Estaleiro.Sidebar;

public sealed record QuotaGauge(string Label, double Value, string Pct, string Level, string Left, string Tip)
{
    public static QuotaGauge Of(string label, Quota? q, DateTimeOffset now, bool weekly)
    {
        var left = UsageFormat.Left(q, now);
        var reset = UsageFormat.Reset(q, now, weekly);
        // With an empty time-left text, the remaining label reads "sem dados" when there is no
        // quota and "zerada" otherwise.
        return new(label,
            q?.UsedPct ?? double.NaN, UsageFormat.Percent(q), UsageFormat.Level(q),
            left.Length > 0 ? "em " + left : q is null ? "sem dados" : "zerada",
            q is null ? label + ": ainda sem dados desta conta"
                : label + ": " + UsageFormat.Percent(q) + " usado" + (reset.Length > 0 ? " · " + reset : ""));
    }
};
