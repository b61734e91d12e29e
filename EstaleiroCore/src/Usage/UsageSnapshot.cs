using System.Globalization;
using System.Text.Json;

namespace Estaleiro.Core.Usage;

/// One reading of a session's usage, taken from the JSON the claude CLI hands the statusLine command:
/// the model, the context window's used_percentage and the two rate-limit windows (five_hour, seven_day).
public sealed record UsageSnapshot(string? Model, double? ContextPct, Quota? FiveHour, Quota? Week, DateTimeOffset At)
{
  /// Reads the statusLine JSON. A missing or mistyped field is null; it never throws, since it runs
  /// inside the status-line request.
  public static UsageSnapshot Parse(JsonElement statusLine, DateTimeOffset now)
  {
    var limits = Child(statusLine, "rate_limits");
    return new UsageSnapshot(
      Child(Child(statusLine, "model"), "display_name") is { ValueKind: JsonValueKind.String } m ? m.GetString() : null,
      Number(Child(Child(statusLine, "context_window"), "used_percentage")),
      Window(Child(limits, "five_hour")),
      Window(Child(limits, "seven_day")),
      now);
  }

  // A window needs both used_percentage and resets_at; resets_at is Unix seconds or an ISO-8601 string.
  private static Quota? Window(JsonElement? w)
  {
    if (Number(Child(w, "used_percentage")) is not { } pct) return null;
    DateTimeOffset? reset = Child(w, "resets_at") switch
    {
      { ValueKind: JsonValueKind.Number } n when n.TryGetDouble(out var s) && s is >= -62135596800 and <= 253402300799
        => DateTimeOffset.UnixEpoch.AddSeconds(s),
      { ValueKind: JsonValueKind.String } t when DateTimeOffset.TryParse(t.GetString(), CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal, out var d) => d,
      _ => null,
    };
    return reset is { } r ? new Quota(pct, r) : null;
  }

  private static double? Number(JsonElement? e)
    => e is { ValueKind: JsonValueKind.Number } n && n.TryGetDouble(out var d) ? d : null;

  private static JsonElement? Child(JsonElement? e, string name)
    => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) ? v : null;
}
