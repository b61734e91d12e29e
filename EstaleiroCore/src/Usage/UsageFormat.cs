namespace Estaleiro.Core.Usage;

/// The usage numbers as text (used_percentage to whole percent, resets_at to a countdown or, for
/// the week, a weekday and hour), and the thresholds that make them attention-getting.
public static class UsageFormat
{
  private static readonly string[] Days = ["dom", "seg", "ter", "qua", "qui", "sex", "sáb"];

  public static string Percent(Quota? q)
  {
    // Math.Round uses banker's rounding, so 84.5 shows as 84%.
    return q is null ? "--" : $"{ Math.Round(q.UsedPct):0}%";
  }

  /// "reset 00:35 (em 2h59)" for the five hour window, "reset dom 09:00" for the week. Empty when
  /// the window has no reading or its reset has passed.
  public static string Reset(Quota? q, DateTimeOffset now, bool weekly)
  {
    // A reset at or before now yields an empty string, matching Left, rather than a countdown at
    // zero.
    if (q is null || q.ResetsAt <= now) return "";
    var local = q.ResetsAt.ToLocalTime();
    // Days is indexed by DayOfWeek, whose Sunday is 0, so the array must start with dom.
    return weekly ? $"reset {Days[(int)local.DayOfWeek]} {local:HH:mm}" : $"reset {local:HH:mm} (em {Left(q, now)})";
  }

  /// The countdown alone ("2h59", "4d 2h", "41min").
  public static string Left(Quota? q, DateTimeOffset now)
  {
    if (q is null || q.ResetsAt <= now) return "";
    var left = q.ResetsAt - now;
    // Over a day shows days and leftover hours, e.g. 98h30 left reads "4d 2h"; under an hour
    // rounds up, and never reads 0min.
    return left.TotalDays >= 1 ? $"{(int)left.TotalDays}d {left.Hours}h"
      : left.TotalHours >= 1 ? $"{(int)left.TotalHours}h{left.Minutes:00}"
      : $"{Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))}min";
  }

  public static string Level(Quota? q)
  {
    // A null quota reads "ok"; 85 and above is critical, 60 to under 85 high.
    return q?.UsedPct switch { >= 85 => "critico", >= 60 => "alto", _ => "ok" };
  }
}
