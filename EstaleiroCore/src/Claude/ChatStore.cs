using System.Text.Json;
using System.Text.Json.Serialization;

namespace Estaleiro.Core.Claude;

/// The transcript a tab can be rebuilt from. The jsonl is the data; the markdown
/// is a convenience view over it and is never read back.
public sealed class ChatStore
{
    static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    readonly List<ChatItem> _items = new();
    readonly List<string> _json = new();
    readonly Dictionary<string, int> _index = new();
    string _dir;
    bool _textStale;

    public ChatStore(string dir, Guid tab)
    {
        _dir = dir;
        DataFile = Path.Combine(_dir, $"{tab}.jsonl");
        TextFile = ChatLog.PathFor(_dir, tab);
    }

    /// The jsonl on disk: the source of truth, one serialized item per line.
    public string DataFile { get; }
    public string TextFile { get; }
    public IReadOnlyList<ChatItem> Items => _items;

    /// Rebuilds from disk, last write per id wins, and returns false only when
    /// there was nothing to build from. A line that does not parse as an item is
    /// skipped without stopping the rest.
    public bool Load()
    {
        string[] lines;
        try { lines = File.ReadAllLines(DataFile); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }

        foreach (var line in lines)
        {
            if (line.Length == 0) continue;
            ChatItem item;
            try { item = JsonSerializer.Deserialize<ChatItem>(line, Json); }
            catch (JsonException) { continue; }
            // Items without an id cannot be indexed and are dropped.
            if (item is null || string.IsNullOrEmpty(item.Id)) continue;
            Put(item, line);
        }

        // Compaction leaves one line per id, the last one read, so the jsonl stops growing across
        // loads.
        Rewrite();
        return true;
    }

    /// Appends to the jsonl everything that is new or changed since the last
    /// call, in one appended write, and hands back what was written.
    public IReadOnlyList<ChatItem> Merge(IReadOnlyList<ChatItem> items)
    {
        var changed = new List<ChatItem>();
        var batch = new System.Text.StringBuilder();
        foreach (var it in items)
        {
            var line = JsonSerializer.Serialize(it, Json);
            // Unchanged items are detected by comparing serialized text, so any field change,
            // including reordering of nothing but values, yields a new line.
            if (_index.TryGetValue(it.Id, out var index) && _json[index] == line) continue;
            Put(it, line);
            changed.Add(it);
            batch.Append(line).Append('\n');
        }

        if (changed.Count == 0) return changed;
        Directory.CreateDirectory(_dir);
        // Appending means the file keeps older versions of an id; Load resolves them by last
        // write.
        File.AppendAllText(DataFile, batch.ToString(), new System.Text.UTF8Encoding(false));
        _textStale = true;
        return changed;
    }

    public void WriteText(string title, string projectDir, string who)
    {
        // Rewritten only after a Merge wrote something, or when the markdown file is missing.
        if (!_textStale && File.Exists(TextFile)) return;
        ChatLog.Write(TextFile, ChatLog.Markdown(title, projectDir, who, _items));
        _textStale = false;
    }

    void Put(ChatItem item, string json)
    {
        // _items, _json and _index stay aligned: _index maps id to the shared slot in both lists.
        if (_index.TryGetValue(item.Id, out var index)) { _items[index] = item; _json[index] = json; }
        else { _index[item.Id] = _items.Count; _items.Add(item); _json.Add(json); }
    }

    /// Only after a load: the compacted lines go to a tmp file that is then moved
    /// over the jsonl, so a crash here leaves the jsonl whole.
    void Rewrite()
    {
        var tmp = DataFile + ".tmp";
        File.WriteAllText(tmp, string.Concat(_json.Select(j => j + "\n")),
            new System.Text.UTF8Encoding(false));
        // Replace by move, so readers see either the old or the new jsonl.
        File.Move(tmp, DataFile, overwrite: true);
    }
}
