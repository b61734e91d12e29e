using System.Text.RegularExpressions;

namespace Estaleiro.Core.Claude;

/// A message the user typed while the agent was out of reach: queued, inert,
/// visibly separate from the transcript, and killable without ever having run.
public sealed record QueuedMessage(
    string Id,
    string Text,
    int Files,
    DateTimeOffset At,
    QueueReason Reason);

/// What parked a queued message. Typing is never blocked: it waits for input,
/// or for the hook after the turn in flight.
public enum QueueReason
{
    /// The agent was not ready for input; it goes in as soon as it is.
    Spera,

    /// Ready, but a turn was in flight: the hook waits for the turn to end.
    Turno,
}

public sealed partial class ChatQueue
{
    readonly List<QueuedMessage> _items = new();

    public IReadOnlyList<QueuedMessage> Items => _items;

    public QueuedMessage Add(string text, int files, QueueReason reason,
        DateTimeOffset at)
    {
        // Text is trimmed on entry, so a message of only whitespace is stored as empty and is
        // matched by its files alone in Delivered.
        var q = new QueuedMessage(Guid.NewGuid().ToString("N"), text.Trim(), files,
            at, reason);
        _items.Add(q);
        return q;
    }

    /// Removes the entries the agent has just taken in. When the hook fires
    /// after a turn, trailing whitespace and images make the hook's copy differ
    /// from the queued copy, so the comparison is on the words.
    public bool Delivered(string text, int files)
    {
        // Both sides go through Normalize, so "a\r\n  b " and "a b" compare equal.
        var said = Normalize(text);
        // One delivery can clear several entries: every queued text found anywhere in the
        // delivered words is removed. An entry with no text goes only when files came with an
        // empty message; an entry with no text and no files is never removed here.
        return _items.RemoveAll(q => q.Text.Length > 0
            ? said.Contains(Normalize(q.Text), StringComparison.Ordinal)
            : files > 0 && said.Length == 0) > 0;
    }

    /// Moves every entry still waiting for input to waiting for the turn.
    public bool Promote()
    {
        var any = false;
        for (var i = 0; i < _items.Count; i++)
        {
            if (_items[i].Reason != QueueReason.Spera) continue;
            // Records are immutable, so the entry is replaced in place; position in the queue is
            // kept.
            _items[i] = _items[i] with { Reason = QueueReason.Turno };
            any = true;
        }

        return any;
    }

    public bool Clear()
    {
        if (_items.Count == 0) return false;
        _items.Clear();
        return true;
    }

    /// <summary>
    /// CRLF is folded first, then every whitespace run becomes one space.
    /// </summary>
    static string Normalize(string s) =>
        Spaces().Replace(s.Replace("\r\n", "\n"), " ").Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}

public sealed class ChatReplay
{
    readonly List<ChatItem> _items = new();
    readonly Dictionary<string, int> _index = new();

    public int Count => _items.Count;

    public void Add(IEnumerable<ChatItem> items)
    {
        foreach (var it in items)
            if (_index.TryGetValue(it.Id, out var i)) _items[i] = it;
            else
            {
                _index[it.Id] = _items.Count;
                _items.Add(it);
            }
    }

    /// <summary>
    /// A copy, so callers keep a stable list while Add goes on.
    /// </summary>
    public IReadOnlyList<ChatItem> Snapshot() => _items.ToArray();
}
