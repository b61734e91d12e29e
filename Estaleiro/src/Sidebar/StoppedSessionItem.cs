using Estaleiro.Core.Claude;

namespace Estaleiro.Sidebar;

/// <summary>Sessão salva e não viva.</summary>
public sealed record StoppedSessionItem(string ProjectDir, SessionSummary Session)
{
    public string Title => Session.Title;
    /// <summary>Há quanto tempo a sessão foi mexida pela última vez — recência, não a data inteira.</summary>
    public string When => Ago(Session.LastWrite);

    static string Ago(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        // Whole units, truncated: 90 minutes gives "1 h", and from 7 days on it shows the local
        // day and month.
        return span.TotalMinutes < 1 ? "agora"
            : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours} h"
            : span.TotalDays < 7 ? $"{(int)span.TotalDays} d"
            : utc.ToLocalTime().ToString("dd/MM");
    }
}
