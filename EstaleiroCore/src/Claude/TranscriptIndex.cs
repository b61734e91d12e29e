using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Estaleiro.Core.Claude;

/// <summary>
/// Reads Claude Code's conversation logs to offer a “summary → resume” cycle.
///
/// The logs live at <c>~/.claude/projects/&lt;project-slug&gt;/&lt;sessionId&gt;.jsonl</c>, one file per
/// conversation, append-only. The title (the name in the summary list) is extracted from
/// the transcript:
/// 1. <c>custom-title</c> — set by hand with <c>/rename</c>.
/// 2. <c>ai-title</c> — generated automatically by Claude.
/// 3. First user prompt (clipped) for every other conversation.
/// </summary>
public sealed partial class TranscriptIndex
{
    public const string Untitled = "Sessão sem título";
    private const int MaxTitle = 60;

    public static string DefaultProjectsDir { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".claude", "projects");

    public string ProjectsDir { get; }

    // Incremental scan per transcript: a workspace refresh re-fills only new bytes,
    // instead of re-reading the complete (potentially dense) logs each time.
    private sealed class Scan
    {
        public long Offset;
        public string? Custom, Ai, FirstUser;
        public byte[] Carry = Array.Empty<byte>();
        public void Reset() { Offset = 0; Custom = Ai = FirstUser = null; Carry = Array.Empty<byte>(); }
    }
    private readonly ConcurrentDictionary<string, Scan> _scans;

    public TranscriptIndex(string projectsDir)
    {
        ProjectsDir = projectsDir;
        // Keys are file paths compared ignoring case, so one file reached under two casings shares
        // a single scan.
        _scans = new ConcurrentDictionary<string, Scan>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Folder name Claude saves the logs under (dirname with every
    /// character that is not <c>[a-zA-Z0-9]</c> replaced by '-').</summary>
    public static string EncodeDir(string path) => NonAlnum().Replace(path, "-");

    /// <summary>Most recent summaries of the project at <paramref name="projectDir"/>
    /// (absolute path), most recent first. Covers only logs with a well-formed UUID
    /// name (subagent logs live in subdirectories and are ignored).</summary>
    public IReadOnlyList<SessionSummary> Recent(string projectDir, int max = 8)
    {
        var dir = Path.Combine(ProjectsDir, EncodeDir(projectDir));
        if (!Directory.Exists(dir)) return Array.Empty<SessionSummary>();
        try
        {
            // Sorting is by write time, before titles are read, so only the max newest files are
            // ever parsed; for example, 20 logs with max 8 parse 8.
            return new DirectoryInfo(dir).EnumerateFiles("*.jsonl")
                .Select(f => new { f, ok = Guid.TryParse(Path.GetFileNameWithoutExtension(f.Name), out var id), id })
                .Where(x => x.ok)
                .OrderByDescending(x => x.f.LastWriteTimeUtc)
                .Take(max)
                .Select(x => new SessionSummary(x.id, ReadTitle(x.f.FullName), x.f.LastWriteTimeUtc))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<SessionSummary>();
        }
    }

    /// <summary>Whether the transcript <c>&lt;projectsDir&gt;/&lt;encoded&gt;/&lt;id&gt;.jsonl</c> exists.</summary>
    public bool Exists(Guid id, string projectDir) =>
        File.Exists(Path.Combine(ProjectsDir, EncodeDir(projectDir), $"{id}.jsonl"));

    /// <summary>Title of a transcript (see summary at <see cref="TranscriptIndex"/>).</summary>
    public string TitleOf(Guid id, string projectDir) =>
        ReadTitle(Path.Combine(ProjectsDir, EncodeDir(projectDir), $"{id}.jsonl"));

    private string ReadTitle(string file)
    {
        var scan = _scans.GetOrAdd(file, _ => new Scan());
        // Each file has its own Scan and lock; concurrent refreshes of one transcript would
        // otherwise feed the same bytes twice or race on Offset.
        lock (scan)
        {
            try
            {
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // A file shorter than the bytes already consumed can no longer be the same
                // append-only log, so the cached titles and offset are dropped and the file is
                // read from the start.
                if (fs.Length < scan.Offset) scan.Reset();            // rotated/replaced: rescan
                fs.Seek(scan.Offset, SeekOrigin.Begin);
                var buf = new byte[1 << 16];
                int read;
                while ((read = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Offset advances by raw bytes read, including any partial line left in Carry,
                    // so the next call resumes exactly after the last byte seen.
                    scan.Offset += read;
                    Feed(scan, buf.AsSpan(0, read));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return Pick(scan);
        }
    }

    private static void Feed(Scan scan, ReadOnlySpan<byte> chunk)
    {
        while (chunk.Length > 0)
        {
            int nl = chunk.IndexOf((byte)'\n');
            // A chunk without a newline is held whole in Carry; the line is only classified once
            // its newline arrives, so a multi-byte UTF-8 character split across two 64 KiB reads
            // is decoded intact.
            if (nl < 0) { scan.Carry = [.. scan.Carry, .. chunk]; return; }
            // Carry is joined with the new chunk only when non-empty, so the common case decodes
            // straight from the read buffer without copying.
            ReadOnlySpan<byte> piece = scan.Carry.Length == 0
                ? chunk[..nl]
                : (byte[])[.. scan.Carry, .. chunk[..nl]];
            scan.Carry = Array.Empty<byte>();
            Line(scan, Encoding.UTF8.GetString(piece));
            chunk = chunk[(nl + 1) ..];
        }
    }

    /// <summary>Classifies a JSONL line. Only the two titles and the first prompt are kept.</summary>
    private static void Line(Scan scan, string line)
    {
        if (line.Contains("\"custom-title\""))
            scan.Custom = Field(line, "customTitle") ?? scan.Custom;
        else if (line.Contains("\"ai-title\""))
            scan.Ai = Field(line, "aiTitle") ?? scan.Ai;
        else if (scan.FirstUser == null && line.Contains("\"type\":\"user\""))
            scan.FirstUser = UserText(line);
    }

    private static string Pick(Scan scan)
    {
        var title = scan.Custom ?? scan.Ai ?? scan.FirstUser;
        // The last line may still be being written; it is parsed into a throwaway copy so a
        // half-written line never sticks in the cached scan, and is read again in full once its
        // newline lands.
        if (scan.Carry.Length > 0)                                    // unterminated tail read so far
        {
            var tmp = new Scan { Custom = scan.Custom, Ai = scan.Ai, FirstUser = scan.FirstUser };
            Line(tmp, Encoding.UTF8.GetString(scan.Carry));
            title = tmp.Custom ?? tmp.Ai ?? tmp.FirstUser;
        }
        if (string.IsNullOrWhiteSpace(title)) return Untitled;
        title = title.Trim();
        // Titles above 60 characters become 59 characters plus the ellipsis, for 60 in total.
        return title.Length <= MaxTitle ? title : title[..59] + "…";
    }

    private static string? Field(string line, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            return doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The first prompt typed by the user, clipped to one line; null for prompts that
    /// Claude injected and no one typed (hooks, system caveats, commands, meta entries).
    /// </summary>
    private static string? UserText(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.TryGetProperty("isMeta", out var m) && m.ValueKind == JsonValueKind.True)
                return null;
            if (!root.TryGetProperty("message", out var msg) ||
                !msg.TryGetProperty("content", out var c) || c.ValueKind != JsonValueKind.String)
                return null;
            var text = c.GetString()!.Trim();
            // Content starting with '<' is treated as injected markup rather than typed text.
            if (text.Length == 0 || text.StartsWith('<')) return null;
            int eol = text.IndexOfAny(new[] { '\r', '\n' });
            return eol < 0 ? text : text[..eol];
        }
        catch (JsonException) { return null; }
    }

    [GeneratedRegex("[^a-zA-Z0-9]")]
    private static partial Regex NonAlnum();
}
