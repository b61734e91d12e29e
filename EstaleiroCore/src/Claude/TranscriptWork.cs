using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Estaleiro.Core.Sessions;

namespace Estaleiro.Core.Claude;

/// <summary>
/// Reads one session's work out of its transcript: the files its agents wrote, and
/// the tasks it delegated.
///
/// The work is in the main transcript and in each subagent's transcript, so a session
/// charges every edit it made at any depth. Each subagent's meta.json gives what it
/// was asked; the other tool calls it made are not work and are not counted, and an
/// edit whose result came back as an error is dropped.
/// </summary>
public static class TranscriptWork
{
    public static SessionWork Read(string projectsDir, Guid sessionId, string projectDir)
    {
        var work = new SessionWork(projectDir);
        var dir  = Path.Combine(projectsDir, TranscriptIndex.EncodeDir(projectDir));

        var found = new List<Found>();
        // The main transcript's edits are uncharged to any agent: empty author and no agent id.
        // Its first timestamp is not needed, so it is discarded.
        found.AddRange(Edits(Path.Combine(dir, $"{sessionId}.jsonl"), author: "", agentId: null, out _));

        var subagents = Path.Combine(dir, sessionId.ToString(), "subagents");
        var tasks     = new List<(DateTimeOffset, DelegatedTask)>();

        foreach (var meta in Files(subagents, "agent-*.meta.json"))
        {
            // Strips the fixed prefix and suffix, so "agent-x1.meta.json" gives "x1", which also
            // names the subagent's transcript.
            var id = Path.GetFileName(meta)["agent-".Length..^".meta.json".Length];
            // A meta file that cannot be read or has no agentType drops the whole subagent, edits
            // included.
            if (ReadMeta(meta, id) is not { } task) continue;

            found.AddRange(Edits(Path.Combine(subagents, "agent-" + id + ".jsonl"), task.AgentType, id, out var at));
            // A task is ordered by its transcript's first timestamp; with none, by the meta file's
            // write time, and MinValue when even that fails, which sorts it first.
            tasks.Add((at ?? LastWrite(meta), task));
        }

        // Tasks and edits are handed over in time order; OrderBy is stable, so equal times keep
        // file order with main-transcript edits ahead of subagent ones.
        foreach (var (_, task) in tasks.OrderBy(t => t.Item1)) work.AddTask(task);
        foreach (var f in found.OrderBy(e => e.When)) work.AddEdit(f.Path, f.Author, f.AgentId);

        return work;
    }

    private sealed record Found(DateTimeOffset When, string Path, string Author, string? AgentId);

    private static IEnumerable<string> Files(string dir, string pattern)
    {
        // A missing or unreadable subagents directory means no subagents rather than a failed
        // read.
        try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : Array.Empty<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    private static DateTimeOffset LastWrite(string file)
    {
        try   { return File.GetLastWriteTimeUtc(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return DateTimeOffset.MinValue; }
    }

    private static DelegatedTask? ReadMeta(string file, string agentId)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return null;
            if (Str(r, "agentType") is not { Length: > 0 } type) return null;

            var finished   = r.TryGetProperty("finished", out var f) && f.ValueKind == JsonValueKind.True;
            // An absent requestShape counts as foreground; any other present value counts as
            // background.
            var background = Str(r, "requestShape") is { } shape && shape != "foreground";

            return new DelegatedTask(agentId, type, Str(r, "description"), background,
                                     finished ? TaskState.Concluida : TaskState.EmAndamento, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static List<Found> Edits(string file, string author, string? agentId, out DateTimeOffset? first)
    {
        DateTimeOffset? start = null;
        // Each edit keeps its tool_use id so a later failed result can remove it; an edit with no
        // id is keyed by the empty string.
        var found  = new List<(string Use, Found Edit)>();
        // Results may arrive after their call, so failures are gathered over the whole file and
        // applied only at the end.
        var failed = new HashSet<string>(StringComparer.Ordinal);
        var mainFile = agentId is null;

        try
        {
            // A subagent with meta but no transcript still yields its task, with no edits and no
            // first timestamp.
            if (!File.Exists(file)) { first = null; return new List<Found>(); }

            // The stream's own buffer is off; ForEachLine reads into a pooled 64 KB buffer
            // that stays out of the large object heap, and doubles it for a longer record.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                                              FileShare.Read | FileShare.Write | FileShare.Delete,
                                              bufferSize: 1, FileOptions.SequentialScan);

            ForEachLine(stream, line =>
            {
                // Only the first line mentioning a timestamp is parsed for it; if that parse
                // fails, later lines are tried.
                if (start is null && line.Span.IndexOf("\"timestamp\""u8) >= 0) start = Timestamp(line);

                // A record carrying neither a tool call nor a failed result is never matched.
                if (line.Span.IndexOf("\"tool_use\""u8) < 0 && line.Span.IndexOf("\"is_error\":true"u8) < 0)
                    return;

                JsonDocument doc;
                // A torn or partial last line, as in a transcript still being written, is skipped
                // rather than ending the read.
                try   { doc = JsonDocument.Parse(line); }
                catch (JsonException) { return; }

                using var _ = doc;
                var root = doc.RootElement;

                // The main transcript repeats a delegation's internals under isSidechain.
                if (mainFile && root.TryGetProperty("isSidechain", out var side) && side.ValueKind == JsonValueKind.True)
                    return;

                if (!root.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object) return;
                if (!msg.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) return;

                // A missing or unparsable timestamp becomes MinValue, sorting that edit before all
                // others.
                var when = Time(Str(root, "timestamp"));

                foreach (var part in content.EnumerateArray())
                {
                    if (part.ValueKind != JsonValueKind.Object) continue;

                    if (Str(part, "type") == "tool_use")
                    {
                        if (Str(part, "name") is not { } name || !SessionWork.EditTools.Contains(name)) continue;
                        if (!part.TryGetProperty("input", out var input) || input.ValueKind != JsonValueKind.Object) continue;

                        // Notebook edits carry their path under notebook_path rather than
                        // file_path.
                        var path = Str(input, "file_path") ?? Str(input, "notebook_path");
                        if (path is not { Length: > 0 } p) continue;

                        found.Add((Str(part, "id") ?? "", new Found(when, p, author, agentId)));
                    }
                    else if (Str(part, "type") == "tool_result")
                    {
                        if (part.TryGetProperty("is_error", out var err) && err.ValueKind == JsonValueKind.True)
                            if (Str(part, "tool_use_id") is { } id) failed.Add(id);
                    }
                }
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        first = start;
        return found.Where(f => !failed.Contains(f.Use)).Select(f => f.Edit).ToList();
    }

    /// <summary>
    /// Passes each complete line to <paramref name="line"/> as a range of bytes, so a
    /// large transcript is never allocated as one string and a per-line string is
    /// never made for the majority that a cheap byte scan rules out.
    /// </summary>
    private static void ForEachLine(Stream stream, Action<ReadOnlyMemory<byte>> line)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        var start  = 0;   // first unconsumed byte
        var filled = 0;   // bytes read so far

        try
        {
            while (true)
            {
                // Only the unconsumed part is searched, so a line already delivered is never seen
                // twice.
                var nl = buffer.AsSpan(start, filled - start).IndexOf((byte)'\n');
                if (nl >= 0)
                {
                    line(buffer.AsMemory(start, nl));
                    start += nl + 1;
                    continue;
                }

                if (start > 0)
                {
                    // Moving the partial line to the front frees room at the end before any growth
                    // is considered.
                    Buffer.BlockCopy(buffer, start, buffer, 0, filled - start);   // overlapping move
                    filled -= start;
                    start   = 0;
                }

                // A record longer than the buffer. Double it rather than mistake a full
                // buffer for EOF.
                if (filled == buffer.Length)
                {
                    // The pool may return an array larger than asked for; all sizes are taken from
                    // buffer.Length, so the extra is used.
                    var grown = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                    Buffer.BlockCopy(buffer, 0, grown, 0, filled);
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = grown;
                }

                var n = stream.Read(buffer, filled, buffer.Length - filled);
                if (n == 0)
                {
                    // A last line with no trailing newline is still delivered; an empty tail is
                    // not.
                    if (filled > start) line(buffer.AsMemory(start, filled - start));   // final unterminated line
                    return;
                }

                filled += n;
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    // Reads the timestamp of a line; the caller asks only until it has the first one,
    // and only if the line's bytes hold one, so other lines cost no parse here.
    private static DateTimeOffset? Timestamp(ReadOnlyMemory<byte> line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            return Str(doc.RootElement, "timestamp") is { } text ? Time(text) : null;
        }
        catch (JsonException) { return null; }
    }

    private static DateTimeOffset Time(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto)
            ? dto : DateTimeOffset.MinValue;

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
