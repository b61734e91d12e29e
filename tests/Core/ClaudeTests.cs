using System.Text.Json;
using System.Text.Json.Nodes;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Claude;
using Estaleiro.Core.Sessions;
using Xunit;

namespace Tests.Core;

public class ClaudeCommandTests : Scratch
{
    static readonly Guid Id = Guid.Parse("11111111-2222-3333-4444-555555555555");
    static readonly Guid Tab = Guid.Parse("99999999-2222-3333-4444-555555555555");

    [Fact]
    public void Build_SessionIdVsResume()
    {
        Assert.Equal($"\"claude.exe\" --session-id {Id}", ClaudeCommand.Build(new("/w", Id, false, "/cfg"), "claude.exe").CommandLine);
        Assert.Equal($"\"claude.exe\" --resume {Id} --plugin-dir \"/plug\"",
            ClaudeCommand.Build(new("/w", Id, true, "/cfg", Extras: new("", "/plug")), "claude.exe").CommandLine);
    }

    [Fact]
    public void Build_Quoting_TrailingBackslashAndQuotes()
    {
        var spec = ClaudeCommand.Build(new("/w", Id, false, "/cfg", SettingsFile: @"C:\a b\", Agent: new AgentArgs("x\\\"y", null, @"C:\p")), "claude.exe");
        // Windows argument quoting: backslashes are doubled only where they precede a quote, so
        // the trailing one in C:\a b\ becomes two and x\"y becomes x\\\"y, while C:\p stays as it
        // is.
        Assert.Equal($"\"claude.exe\" --session-id {Id} --settings \"C:\\a b\\\\\" --agent \"x\\\\\\\"y\" --add-dir \"C:\\p\"", spec.CommandLine);
        var persona = ClaudeCommand.Build(new("/w", Id, false, "/cfg", Agent: new AgentArgs("p", "{\"p\":{\"prompt\":\"a \\\"b\\\"\"}}", null)), "claude.exe");
        Assert.Contains("--agents \"{\\\"p\\\":{\\\"prompt\\\":\\\"a \\\\\\\"b\\\\\\\"\\\"}}\" --agent \"p\"", persona.CommandLine);
    }

    [Fact]
    public void Build_CmdShimWrapped_PersonaWithCmdShim_Throws()
    {
        // A .cmd shim is run through cmd.exe, and the whole command is wrapped in one extra pair
        // of quotes for /s to strip.
        Assert.Equal($"cmd.exe /d /s /c \"\"C:\\npm\\claude.cmd\" --session-id {Id} --agent \"sub\"\"",
            ClaudeCommand.Build(new("/w", Id, false, "/cfg", Agent: AgentArgs.Subagent("sub")), @"C:\npm\claude.cmd").CommandLine);
        // The extension is matched without regard to case. An inline persona definition together
        // with a shim is refused, not passed through cmd.exe.
        Assert.Throws<InvalidOperationException>(() =>
            ClaudeCommand.Build(new("/w", Id, false, "/cfg", Agent: new AgentArgs("p", "{}", null)), @"C:\npm\claude.CMD"));
    }

    [Fact]
    public void Build_Over32000_Throws()
    {
        // The 32000 cap applies to the whole command line, and the fixed flags and quotes add
        // about 90 characters. So 31,950 payload characters cross it, and 31,900 stay under.
        var big = new AgentArgs("p", new string('x', 31_950), null);
        var e = Assert.Throws<InvalidOperationException>(() => ClaudeCommand.Build(new("/w", Id, false, "/cfg", Agent: big), "claude.exe"));
        Assert.Contains("32000", e.Message);
        ClaudeCommand.Build(new("/w", Id, false, "/cfg", Agent: new AgentArgs("p", new string('x', 31_900), null)), "claude.exe");
    }

    [Fact]
    public void Build_Env_TabNavegadorConfigDir_InvalidSecretsDropped()
    {
        // 1BAD is not a valid variable name, and ESTALEIRO_TAB and PATH are not taken from
        // secrets. Only GITHUB_TOKEN survives, next to the values Build sets itself.
        var secrets = new Dictionary<string, string> { ["GITHUB_TOKEN"] = "t", ["1BAD"] = "x", ["ESTALEIRO_TAB"] = "s", ["PATH"] = "p" };
        var env = ClaudeCommand.Build(new("/w", Id, false, "/cfg", Extras: new("http://nav", null, secrets), Tab: Tab), "claude.exe").ExtraEnv;
        Assert.Equal(new Dictionary<string, string>
        {
            ["GITHUB_TOKEN"] = "t", ["CLAUDE_CONFIG_DIR"] = "/cfg", ["ESTALEIRO_TAB"] = Tab.ToString(), ["ESTALEIRO_NAVEGADOR"] = "http://nav",
        }, env);
        // With no config dir, CLAUDE_CONFIG_DIR is not set. With no Tab, ESTALEIRO_TAB falls back
        // to the session id.
        var bare = ClaudeCommand.Build(new("/w", Id, false, ""), "claude.exe").ExtraEnv;
        Assert.Equal(new Dictionary<string, string> { ["ESTALEIRO_TAB"] = Id.ToString() }, bare);
    }

    [Fact]
    public void Build_RemoveEnv_MarkersPlusConfigDirWhenNone()
    {
        var with = ClaudeCommand.Build(new("/w", Id, false, "/cfg"), "claude.exe").RemoveEnv;
        Assert.Contains("CLAUDECODE", with);
        Assert.Contains("CLAUDE_PID", with);
        Assert.DoesNotContain("CLAUDE_CONFIG_DIR", with);
        // With no config dir, an inherited CLAUDE_CONFIG_DIR is stripped instead of being left to
        // leak into the child.
        Assert.Contains("CLAUDE_CONFIG_DIR", ClaudeCommand.Build(new("/w", Id, false, ""), "claude.exe").RemoveEnv);
    }

    [Fact]
    public void Locate_PathOrder_ExeBeforeCmd_LocalBinFallback()
    {
        var d1 = Sub("d1"); var d2 = Sub("d2"); var d3 = Sub("d3");
        var cmd = Put("d2/claude.cmd");
        Put("d3/claude.exe");
        // PATH entries are trimmed and unquoted. d1 is empty and d2 holds only the .cmd, so d2
        // wins over the .exe in d3, because directory order comes before file type.
        Assert.Equal(cmd, ClaudeCommand.Locate($"{d1}; \"{d2}\" ;{d3}", Tmp));
        // Within one directory the .exe is preferred over the .cmd.
        var exe = Put("d2/claude.exe");
        Assert.Equal(exe, ClaudeCommand.Locate($"{d1};{d2}", Tmp));
        Assert.Null(ClaudeCommand.Locate(d1, Tmp));
        // When nothing is found on PATH, .local/bin under the home directory is the fallback. A
        // null PATH reaches the same fallback.
        var home = Put(".local/bin/claude.exe");
        Assert.Equal(home, ClaudeCommand.Locate(d1, Tmp));
        Assert.Equal(home, ClaudeCommand.Locate(null!, Tmp));
    }
}

public class TranscriptIndexTests : Scratch
{
    const string ProjectDir = @"C:\dev\app_1";
    static string User(string text) => JsonSerializer.Serialize(new { type = "user", message = new { content = text } }) + "\n";
    string TranscriptFile(Guid id) => Path.Combine(Tmp, TranscriptIndex.EncodeDir(ProjectDir), $"{id}.jsonl");

    [Fact]
    public void EncodeDir_EveryNonAlnumBecomesDash()
        => Assert.Equal("C--dev-app-1-", TranscriptIndex.EncodeDir(@"C:\dev\app_1\"));

    [Fact]
    public void TitleOf_CustomThenAiThenFirstPrompt()
    {
        var id = Guid.NewGuid();
        var idx = new TranscriptIndex(Tmp);
        Assert.Equal(TranscriptIndex.Untitled, idx.TitleOf(id, ProjectDir));
        // Command lines and isMeta entries are skipped. The first real prompt is trimmed and cut
        // at its first line break.
        var f = Put(Path.GetRelativePath(Tmp, TranscriptFile(id)),
            User("<command-name>/x</command-name>") + """{"type":"user","isMeta":true,"message":{"content":"meta"}}""" + "\n" + User("  primeiro pedido\nsegunda linha") + User("depois"));
        Assert.Equal("primeiro pedido", idx.TitleOf(id, ProjectDir));
        File.AppendAllText(f, """{"type":"ai-title","aiTitle":"Da IA"}""" + "\n");
        Assert.Equal("Da IA", idx.TitleOf(id, ProjectDir));
        // A custom title outranks an AI title even when the AI title comes later in the file.
        File.AppendAllText(f, """{"type":"custom-title","customTitle":"Meu nome"}""" + "\n" + """{"type":"ai-title","aiTitle":"Outra"}""" + "\n");
        Assert.Equal("Meu nome", idx.TitleOf(id, ProjectDir));
        // A 70-character title is cut to 59 characters plus an ellipsis, 60 in all.
        File.AppendAllText(f, JsonSerializer.Serialize(new { type = "custom-title", customTitle = new string('a', 70) }) + "\n");
        Assert.Equal(new string('a', 59) + "…", idx.TitleOf(id, ProjectDir));
    }

    [Fact]
    public void TitleOf_ReadsOnlyNewBytes_PartialTailNotKept_ShrinkRescans()
    {
        var id = Guid.NewGuid();
        var idx = new TranscriptIndex(Tmp);
        var f = Put(Path.GetRelativePath(Tmp, TranscriptFile(id)), User("hello"));
        Assert.Equal("hello", idx.TitleOf(id, ProjectDir));
        // Same length, other bytes: already consumed, not read again.
        File.WriteAllText(f, User("jello"));
        Assert.Equal("hello", idx.TitleOf(id, ProjectDir));
        // A last line with no newline is still parsed for a title but is not consumed. Once "x\n"
        // completes it, the line no longer parses as JSON and the title falls back to the first
        // prompt.
        File.AppendAllText(f, """{"type":"ai-title","aiTitle":"Parcial"}""");
        Assert.Equal("Parcial", idx.TitleOf(id, ProjectDir));
        File.AppendAllText(f, "x\n");
        Assert.Equal("hello", idx.TitleOf(id, ProjectDir));
        // Once the file is shorter than what was already read, it is rescanned from the start.
        File.WriteAllText(f, User("novo"));
        Assert.Equal("novo", idx.TitleOf(id, ProjectDir));
    }

    [Fact]
    public void Exists_Recent_NewestFirst_UuidNamesOnly()
    {
        var idx = new TranscriptIndex(Tmp);
        Assert.Empty(idx.Recent(ProjectDir));
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        Put(Path.GetRelativePath(Tmp, TranscriptFile(a)), User("velho"));
        Put(Path.GetRelativePath(Tmp, TranscriptFile(b)), User("novo"));
        // Files whose names are not GUIDs are ignored.
        Put(Path.Combine(TranscriptIndex.EncodeDir(ProjectDir), "notas.jsonl"), User("x"));
        File.SetLastWriteTimeUtc(TranscriptFile(a), DateTime.UtcNow.AddHours(-1));
        Assert.True(idx.Exists(a, ProjectDir));
        Assert.False(idx.Exists(Guid.NewGuid(), ProjectDir));
        // Newest last-write time first.
        Assert.Equal([(b, "novo"), (a, "velho")], idx.Recent(ProjectDir).Select(s => (s.Id, s.Title)));
        Assert.Equal([b], idx.Recent(ProjectDir, 1).Select(s => s.Id));
    }
}

public class ChatFeedTests : Scratch
{
    static string Line(object o) => JsonSerializer.Serialize(o) + "\n";
    static string UserLine(string uuid, object content) => Line(new { type = "user", uuid, message = new { content } });

    [Fact]
    public void Read_AppendsNewItems_ToolResultUpdatesItsBubble()
    {
        var f = Put("t.jsonl", UserLine("u1", "oi") + Line(new
        {
            type = "assistant", uuid = "a1", timestamp = "2026-05-01T12:00:00Z",
            message = new { content = new object[] { new { type = "text", text = "vou ler" }, new { type = "tool_use", id = "t1", name = "Read", input = new { file_path = "/a/b.md" } } } },
        }));
        var feed = new ChatFeed(f);
        var (changed, reset) = feed.Read();
        Assert.False(reset);
        // Assistant blocks get the message uuid plus their block index as id. A Read shows only
        // the file name.
        Assert.Equal([("u1", ChatKind.User, "oi"), ("a1:0", ChatKind.Assistant, "vou ler"), ("a1:1", ChatKind.Tool, "Leu b.md")],
            changed.Select(c => (c.Id, c.Kind, c.Text)));
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero), changed[1].At);
        Assert.Empty(feed.Read().Changed);
        // A tool_result does not add a bubble. It updates the status of the tool_use bubble with
        // the same id, so only "a1:1" comes back and the item count stays at 3.
        File.AppendAllText(f, UserLine("u2", new object[] { new { type = "tool_result", tool_use_id = "t1", is_error = true } }));
        var (more, _) = feed.Read();
        Assert.Equal(("a1:1", "erro"), (more.Single().Id, more.Single().Status));
        Assert.Equal(3, feed.Items.Count);
    }

    [Fact]
    public void Read_ShrunkFile_Reset()
    {
        var f = Put("t.jsonl", UserLine("u1", "um") + UserLine("u2", "dois"));
        var feed = new ChatFeed(f);
        feed.Read();
        // When the file shrinks, the feed resets: the old items are dropped, and only the
        // rewritten content is reported.
        File.WriteAllText(f, UserLine("u3", "três"));
        var (changed, reset) = feed.Read();
        Assert.True(reset);
        Assert.Equal(["três"], feed.Items.Select(i => i.Text));
        Assert.Single(changed);
        // A missing file yields no changes and does not throw.
        Assert.Empty(new ChatFeed(Path.Combine(Tmp, "none")).Read().Changed);
    }

    [Fact]
    public void Read_PartialLineCarried()
    {
        var whole = UserLine("u1", "inteira");
        // A line cut mid-way is held back until its newline arrives.
        var f = Put("t.jsonl", whole[..10]);
        var feed = new ChatFeed(f);
        Assert.Empty(feed.Read().Changed);
        File.AppendAllText(f, whole[10..]);
        Assert.Equal("inteira", feed.Read().Changed.Single().Text);
    }

    [Fact]
    public void Read_CommandsOutputDividers_MetaAndSidechainSkipped()
    {
        // The stdout line is folded into the preceding command as Detail, with ANSI codes removed.
        // Meta, sidechain and system-reminder entries produce nothing.
        var f = Put("t.jsonl",
            UserLine("c1", "<command-name>/model</command-name><command-args> opus </command-args>")
            + UserLine("o1", "<local-command-stdout>\u001b[1mSet model\u001b[0m</local-command-stdout>")
            + Line(new { type = "user", uuid = "m", isMeta = true, message = new { content = "lembrete" } })
            + Line(new { type = "user", uuid = "s", isSidechain = true, message = new { content = "sub" } })
            + UserLine("r1", "<system-reminder>x</system-reminder>")
            + UserLine("i1", "[Request interrupted by user]")
            + UserLine("x1", "<command-name>/clear</command-name>")
            + Line(new { type = "system", uuid = "k1", subtype = "compact_boundary" })
            + UserLine("p1", "veja\n@\"/tmp/20260501-120000-000-nota.txt\"\n[Image #1]"));
        var items = new ChatFeed(f).Read().Changed;
        Assert.Equal([
            ("c1", ChatKind.Command, "/model opus", "Set model"),
            ("i1", ChatKind.Divider, "Interrompido", null),
            ("x1", ChatKind.Divider, "Conversa nova: o Claude começa sem o que veio antes", "/clear"),
            ("k1", ChatKind.Divider, "Conversa resumida para caber no contexto", null),
            ("p1", ChatKind.User, "veja", null)], items.Select(i => (i.Id, i.Kind, i.Text, i.Detail)));
        // The @"path" line and "[Image #1]" are taken out of the text. The file is listed by
        // display name, without its timestamp prefix.
        Assert.Equal(["doc:nota.txt"], items[^1].Files!);
    }

    [Fact]
    public void Describe_ToolLabels()
    {
        static (string, string?) D(string tool, object input) => ChatFeed.Describe(tool, JsonSerializer.SerializeToElement(input));
        Assert.Equal(("Listar", "ls -la"), D("Bash", new { command = "ls -la", description = "Listar" }));
        Assert.Equal(("Rodou git status", "git status\nx"), D("Bash", new { command = "git status\nx" }));
        Assert.Equal(("Editou op.md", "refs/op.md"), D("Edit", new { file_path = "refs/op.md" }));
        Assert.Equal(("Delegou: buscar", "Explore"), D("Task", new { description = "buscar", subagent_type = "Explore" }));
        Assert.Equal(("Usou cancel_task (f3190b30)", null), D("mcp__f3190b30__cancel_task", new { }));
        Assert.Equal(("Usou navegar (estaleiro)", null), D("mcp__plugin_estaleiro__navegar", new { }));
        Assert.Equal(("Usou Foo", null), D("Foo", 3));
        Assert.Equal(("Procurou " + new string('p', 79) + "…", "src"), D("Grep", new { pattern = new string('p', 90), path = "src" }));
    }
}

public class ChatStoreTests : Scratch
{
    [Fact]
    public void Load_LastWritePerIdWins_BadLineSkipped_Compacts()
    {
        var tab = Guid.NewGuid();
        var store = new ChatStore(Tmp, tab);
        Assert.False(store.Load());
        // The last line for an id wins, but the item keeps the position of its first appearance.
        // Unparsable lines and lines without an id are skipped.
        File.WriteAllText(store.DataFile, """
            {"Id":"a","Kind":"User","Text":"v1"}
            nope
            {"Id":"b","Kind":"Tool","Text":"Leu x","Status":"ok"}
            {"Kind":"User","Text":"sem id"}
            {"Id":"a","Kind":"User","Text":"v2"}
            """);
        Assert.True(store.Load());
        Assert.Equal([("a", "v2"), ("b", "Leu x")], store.Items.Select(i => (i.Id, i.Text)));
        // Loading rewrites the file compacted, one line per surviving id.
        Assert.Equal(2, File.ReadAllLines(store.DataFile).Length);
        var again = new ChatStore(Tmp, tab);
        again.Load();
        Assert.Equal(store.Items, again.Items);
    }

    [Fact]
    public void Merge_AppendsOnlyChanged_WriteTextOnlyWhenStale()
    {
        var store = new ChatStore(Path.Combine(Tmp, "chat"), Guid.NewGuid());
        ChatItem a = new("a", ChatKind.User, "oi", null), b = new("b", ChatKind.Tool, "Leu x", null);
        Assert.Equal(2, store.Merge([a, b]).Count);
        // Merge returns, and appends to the file, only items that are new or differ from the
        // stored ones. The file reaches 2 + 1 = 3 lines.
        Assert.Equal([b with { Status = "ok" }], store.Merge([a, b with { Status = "ok" }]));
        Assert.Empty(store.Merge([a]));
        Assert.Equal(3, File.ReadAllLines(store.DataFile).Length);
        store.WriteText("T", "/p", "Claude");
        Assert.Contains("- Leu x\n", File.ReadAllText(store.TextFile));
        File.WriteAllText(store.TextFile, "mexido");
        // The text file is rewritten only when items changed since the last write, so an untouched
        // store leaves a hand edit alone.
        store.WriteText("T", "/p", "Claude");
        Assert.Equal("mexido", File.ReadAllText(store.TextFile));
        store.Merge([a with { Text = "oi!" }]);
        store.WriteText("T", "/p", "Claude");
        Assert.Contains("oi!", File.ReadAllText(store.TextFile));
    }

    [Fact]
    public void ChatLog_SessionContext_Markdown()
    {
        Assert.Contains("/x/t.md.", ChatLog.SessionContext("/x/t.md"));
        var md = ChatLog.Markdown("T", "/p", "Claude", [
            new("1", ChatKind.User, "oi", null, Files: ["img:Imagem", "doc:a.txt"]),
            new("2", ChatKind.Assistant, "resposta", null),
            new("3", ChatKind.Tool, "Leu x", null),
            new("4", ChatKind.Tool, "Rodou y", null, Status: "erro"),
            new("5", ChatKind.Tool, "Rodou z", null, Status: "ok"),
            new("6", ChatKind.Command, "/model opus", null, Detail: "a\nb"),
            new("7", ChatKind.Divider, "Conversa nova", null, Detail: "/clear"),
        ]);
        // A tool with no status is shown as in progress, "erro" is shown, and "ok" adds nothing.
        // The prefixes "img:" and "doc:" are dropped, and Detail newlines become spaces.
        Assert.Equal("# T\n\nConversa da aba no Estaleiro, projeto /p. É o que a pessoa vê nos balões, inclusive o que veio antes de /clear e de compactações.\n"
            + "\n## Você\n\noi\n- anexo: Imagem\n- anexo: a.txt\n"
            + "\n## Claude\n\nresposta\n\n- Leu x (em andamento)\n- Rodou y (erro)\n- Rodou z\n"
            + "\n`/model opus` → a b\n"
            + "\n---\n\n`/clear` *Conversa nova*\n\n---\n", md);
        var day = new DateTimeOffset(2026, 5, 1, 10, 0, 0, TimeSpan.Zero);
        var stamped = ChatLog.Markdown("T", "/p", "C", [new("1", ChatKind.User, "a", day), new("2", ChatKind.User, "b", day.AddMinutes(5))]);
        // The first heading carries the full date. Later headings on the same day carry only the
        // time.
        Assert.Contains("## Você · " + day.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + "\n", stamped);
        Assert.Contains("## Você · " + day.AddMinutes(5).ToLocalTime().ToString("HH:mm") + "\n", stamped);
    }
}

public class ChatQueueTests
{
    static readonly DateTimeOffset T = DateTimeOffset.UnixEpoch;

    [Fact]
    public void Delivered_MatchesNormalisedWords()
    {
        var q = new ChatQueue();
        q.Add("  olá\r\n  mundo ", 0, QueueReason.Spera, T);
        q.Add("outro", 0, QueueReason.Turno, T);
        q.Add(" ", 2, QueueReason.Spera, T);
        // Text is compared after whitespace runs are collapsed and trimmed. One match removes one
        // queued item, even when other words surround it.
        Assert.True(q.Delivered("antes olá   mundo\n depois", 1));
        // A blank queued text normalises to an empty string.
        Assert.Equal(["outro", ""], q.Items.Select(i => i.Text));
        Assert.False(q.Delivered("nada", 0));
        Assert.False(q.Delivered("", 0));
        Assert.True(q.Delivered(" ", 1));
        Assert.Equal(["outro"], q.Items.Select(i => i.Text));
    }

    [Fact]
    public void Promote_SperaToTurno_Clear()
    {
        var q = new ChatQueue();
        var a = q.Add("a", 0, QueueReason.Turno, T);
        var b = q.Add("b", 1, QueueReason.Spera, T);
        // Promote turns every Spera item into Turno and reports whether anything changed. Clear
        // likewise reports whether anything was removed.
        Assert.True(q.Promote());
        Assert.Equal([a, b with { Reason = QueueReason.Turno }], q.Items);
        Assert.False(q.Promote());
        Assert.True(q.Clear());
        Assert.False(q.Clear());
    }

    [Fact]
    public void ChatReplay_Add_ReplacesById_SnapshotIsCopy()
    {
        var r = new ChatReplay();
        ChatItem a = new("a", ChatKind.User, "1", null), b = new("b", ChatKind.User, "2", null);
        r.Add([a, b]);
        var snap = r.Snapshot();
        // An item with an existing id is replaced in place, and a new id is appended.
        r.Add([a with { Text = "1!" }, new("c", ChatKind.User, "3", null)]);
        Assert.Equal(3, r.Count);
        Assert.Equal(["1!", "2", "3"], r.Snapshot().Select(i => i.Text));
        // A snapshot taken earlier is not affected by later adds.
        Assert.Equal(["1", "2"], snap.Select(i => i.Text));
    }
}

public class AttachmentsTests : Scratch
{
    [Fact]
    public void SafeName_StripsPathAndQuotes_Caps100KeepsExtension()
    {
        // Directory parts are dropped and quotes become underscores.
        Assert.Equal("a_b.txt", Attachments.SafeName("../x/y\\a\"b.txt"));
        // A name that is empty after cleaning becomes "anexo". A trailing dot is removed.
        Assert.Equal("anexo", Attachments.SafeName(" .. "));
        Assert.Equal("nome", Attachments.SafeName("nome."));
        // The 100-character cap trims the stem and keeps the extension.
        var longName = Attachments.SafeName(new string('n', 120) + ".png");
        Assert.Equal(100, longName.Length);
        Assert.EndsWith("n.png", longName);
    }

    [Fact]
    public void Save_TooBig_RefusedBeforeWriting_SameMillisecondCounts()
    {
        var dir = Path.Combine(Tmp, "anexos");
        // The size check comes before anything is written, so the directory is not even created.
        Assert.Throws<InvalidOperationException>(() => Attachments.Save(dir, "a.bin", new byte[Attachments.MaxBytes + 1], DateTimeOffset.Now));
        Assert.False(Directory.Exists(dir));
        var now = DateTimeOffset.Now;
        var p1 = Attachments.Save(dir, "minha foto.png", [1], now);
        // A second file in the same millisecond gets a "-2-" counter after the local-time stamp.
        // DisplayName strips both.
        var p2 = Attachments.Save(dir, "minha foto.png", [2], now);
        Assert.Equal(now.ToLocalTime().ToString("yyyyMMdd-HHmmss-fff") + "-minha foto.png", Path.GetFileName(p1));
        Assert.Equal(now.ToLocalTime().ToString("yyyyMMdd-HHmmss-fff") + "-2-minha foto.png", Path.GetFileName(p2));
        Assert.Equal(["minha foto.png", "minha foto.png"], new[] { p1, p2 }.Select(Attachments.DisplayName));
        Assert.Equal([2], File.ReadAllBytes(p2));
    }

    [Fact]
    public void Prune_OlderThanKeep()
    {
        var old = Put("a/velho.txt");
        var fresh = Put("a/novo.txt");
        var now = DateTimeOffset.UtcNow;
        File.SetLastWriteTimeUtc(old, now.UtcDateTime.AddDays(-8));
        Attachments.Prune(Path.Combine(Tmp, "a"), now, TimeSpan.FromDays(7));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
        // A missing directory is not an error.
        Attachments.Prune(Path.Combine(Tmp, "none"), now, TimeSpan.Zero);
    }

    [Fact]
    public void Compose_ImageRaw_OthersAt()
    {
        // Image extensions, matched without regard to case, are passed as raw paths, and other
        // files as @"path". Trailing whitespace of the text is trimmed.
        Assert.Equal("oi\n/a/x.PNG\n@\"/a/b c.txt\"", Attachments.Compose("oi  \n", ["/a/x.PNG", "/a/b c.txt"]));
        // Empty text adds no leading newline.
        Assert.Equal("@\"/a.txt\"", Attachments.Compose("", ["/a.txt"]));
    }
}

public class AskQuestionsTests
{
    static JsonElement Hook(object toolInput) => JsonSerializer.SerializeToElement(new { tool_name = "AskUserQuestion", tool_input = toolInput });

    static readonly JsonElement Two = Hook(new
    {
        questions = new object[]
        {
            new { question = "Q1", header = "H", multiSelect = true, options = new object[] { new { label = "a", description = "d" }, new { description = "sem rótulo" } } },
            new { question = "Q2", header = "H2" },
        },
        extra = 7,
    });

    [Fact]
    public void Parse_MissingText_Duplicates_Empty_Null()
    {
        var qs = AskQuestions.Parse(Two)!;
        Assert.Equal(2, qs.Count);
        Assert.Equal(("Q1", "H", true), (qs[0].Question, qs[0].Header, qs[0].MultiSelect));
        Assert.Equal([new AskOption("a", "d")], qs[0].Options);
        Assert.Empty(qs[1].Options);
        // One question without text, or two with the same text, rejects the whole set. An option
        // without a label is dropped instead.
        Assert.Null(AskQuestions.Parse(Hook(new { questions = new object[] { new { question = "Q" }, new { header = "sem texto" } } })));
        Assert.Null(AskQuestions.Parse(Hook(new { questions = new object[] { new { question = "Q" }, new { question = "Q" } } })));
        Assert.Null(AskQuestions.Parse(Hook(new { questions = Array.Empty<object>() })));
        // A tool_input that is not an object yields null.
        Assert.Null(AskQuestions.Parse(JsonSerializer.SerializeToElement(new { tool_input = 1 })));
    }

    [Fact]
    public void Reply_AllOrNothing_KeepsOriginalInput()
    {
        var qs = AskQuestions.Parse(Two)!;
        var reply = JsonNode.Parse(AskQuestions.Reply(Two, qs, new Dictionary<string, string> { ["Q1"] = " a ", ["Q2"] = "outra" })!)!["hookSpecificOutput"]!;
        Assert.Equal("PreToolUse", (string?)reply["hookEventName"]);
        Assert.Equal("allow", (string?)reply["permissionDecision"]);
        Assert.Equal(7, (int)reply["updatedInput"]!["extra"]!);
        Assert.Equal(2, reply["updatedInput"]!["questions"]!.AsArray().Count);
        // Answers are trimmed, and the rest of the original input, extra included, is kept
        // unchanged.
        Assert.Equal("""{"Q1":"a","Q2":"outra"}""", reply["updatedInput"]!["answers"]!.ToJsonString());
        // Every question needs a non-blank answer, or no reply is produced.
        Assert.Null(AskQuestions.Reply(Two, qs, new Dictionary<string, string> { ["Q1"] = "a" }));
        Assert.Null(AskQuestions.Reply(Two, qs, new Dictionary<string, string> { ["Q1"] = "a", ["Q2"] = "  " }));
    }
}

public class StartupWatchTests
{
    const string Trust = "Do you trust the files in this folder?\r\n\u001b[1m❯ 1. Yes, I trust this folder\u001b[0m\r\n  2. No, exit";

    [Fact]
    public void Feed_TrustPrompt_Once()
    {
        var w = new StartupWatch("/w/app");
        // ANSI codes and CR/LF do not stop detection. The pre-approval count is reported when the
        // prompt includes it.
        var p = w.Feed("This folder pre-approves 3 tool permissions.\r\n" + Trust)!;
        Assert.Equal(StartupKind.Confianca, p.Kind);
        Assert.Contains("confia em /w/app.", p.Text);
        Assert.Contains("pré-aprova 3 permissões", p.Text);
        // Each kind of prompt is reported only once per watch.
        Assert.Null(w.Feed(Trust));
        Assert.DoesNotContain("pré-aprova", new StartupWatch("/x").Feed(Trust)!.Text);
    }

    [Fact]
    public void Feed_ExternalImports_Once()
    {
        var w = new StartupWatch("/w");
        var p = w.Feed("Allow external CLAUDE.md file imports?\r\n  C:\\docs\\regras.md\r\n 1. Yes\r\n 2. No, disable external imports")!;
        Assert.Equal(StartupKind.ImportsExternos, p.Kind);
        Assert.Contains("regras.md)", p.Text);
        Assert.Null(w.Feed("Allow external CLAUDE.md file imports? disable external imports"));
    }

    [Fact]
    public void Feed_SplitAcrossChunks()
    {
        var w = new StartupWatch("/w");
        // Output is buffered across chunks, so a prompt split in three is still recognised when
        // its last piece arrives.
        Assert.Null(w.Feed(Trust[..40]));
        Assert.Null(w.Feed(Trust[40..^3]));
        Assert.NotNull(w.Feed(Trust[^3..]));
    }
}

public class SlashCommandsTests : Scratch
{
    string Project => Path.Combine(Tmp, "proj");
    string User => Path.Combine(Tmp, "user");

    [Fact]
    public void For_ProjectWinsOverPersonal_Alphabetical()
    {
        Put("proj/.claude/commands/deploy.md", "---\ndescription: \"Do projeto\"\n---\ncorpo");
        Put("proj/.claude/commands/sub/x.md", "\n# Título do x\n");
        Put("proj/.claude/commands/clear.md");
        Put("user/commands/deploy.md", "---\ndescription: Pessoal\n---");
        Put("user/skills/zeta/SKILL.md", "---\nname: zeta\ndescription: >\n  Primeira frase bem longa aqui.\n  Segunda frase.\n---");
        Sub("user/skills/semskill");
        var all = SlashCommands.For(Project, null, User, null);
        // The list is sorted by name without regard to case.
        Assert.Equal(all.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(c => c.Name), all.Select(c => c.Name));
        var by = all.ToDictionary(c => c.Name);
        // A project command overrides a personal one with the same name, and a project "clear"
        // overrides the built-in.
        Assert.Equal(new SlashCommand("deploy", "Do projeto", "seu"), by["deploy"]);
        // A subfolder becomes a colon-separated prefix. Without front matter, the first heading is
        // the description.
        Assert.Equal(new SlashCommand("sub:x", "Título do x", "seu"), by["sub:x"]);
        Assert.Equal(new SlashCommand("clear", "Comando personalizado", "seu"), by["clear"]);
        // A folded description is cut to its first sentence. A skill folder without SKILL.md is
        // ignored.
        Assert.Equal(new SlashCommand("zeta", "Primeira frase bem longa aqui.", "skill"), by["zeta"]);
        Assert.Equal("comando", by["model"].Kind);
        Assert.Equal("skill", by["debug"].Kind);
        Assert.False(by.ContainsKey("semskill"));
    }

    [Fact]
    public void For_PluginSkillsPrefixedEstaleiro_SyncedPrefixed()
    {
        Put("plug/skills/navegar/SKILL.md", "---\ndescription: Abre o navegador\n---");
        Put("cfg/skills/synced/pub/pdf/SKILL.md", "---\nname: pdf\n---");
        Put("cfg/skills/minha/SKILL.md", "x");
        var by = SlashCommands.For(Project, Path.Combine(Tmp, "cfg"), User, Path.Combine(Tmp, "plug")).ToDictionary(c => c.Name);
        Assert.Equal("Abre o navegador", by["estaleiro:navegar"].Description);
        // Plugin skills get the "estaleiro:" prefix, and synced skills get "anthropic-skills:"
        // without the folder name. Other config skills stay unprefixed.
        Assert.True(by.ContainsKey("anthropic-skills:pdf"));
        Assert.True(by.ContainsKey("minha"));
        Assert.False(by.ContainsKey("pdf") || by.ContainsKey("synced"));
    }
}

public class TranscriptWorkTests : Scratch
{
    const string ProjectDir = "/p";
    static string Edit(string id, string tool, string path, string ts, bool side = false) => JsonSerializer.Serialize(new
    {
        type = "assistant", timestamp = ts, isSidechain = side,
        message = new { content = new object[] { new { type = "tool_use", id, name = tool, input = new { file_path = path } } } },
    }) + "\n";
    static string Failed(string id) => "{\"type\":\"user\",\"message\":{\"content\":[{\"type\":\"tool_result\",\"tool_use_id\":\"" + id + "\",\"is_error\":true}]}}\n";

    [Fact]
    public void Read_EditsOfMainAndSubagents_FailedEditDropped_TasksFromMeta()
    {
        var sid = Guid.NewGuid();
        var dir = TranscriptIndex.EncodeDir(ProjectDir);
        // The main file contributes t1 only: t2 failed, t3 is a sidechain entry, t4 is a Read, and
        // the torn last line is ignored.
        Put($"{dir}/{sid}.jsonl", Edit("t1", "Edit", "/p/a.cs", "2026-01-01T10:00:00Z")
            + Edit("t2", "Write", "/p/b.cs", "2026-01-01T10:01:00Z") + Failed("t2")
            + Edit("t3", "Edit", "/p/side.cs", "2026-01-01T10:02:00Z", side: true)
            + Edit("t4", "Read", "/p/r.cs", "2026-01-01T10:03:00Z") + "{torn");
        var sub = $"{dir}/{sid}/subagents/";
        Put(sub + "agent-x1.meta.json", """{"agentType":"Explore","description":"olhar","finished":true}""");
        // Edits in a subagent transcript are credited to that agent's type. NotebookEdit reads
        // notebook_path.
        Put(sub + "agent-x1.jsonl", Edit("s1", "NotebookEdit", "/p/c.ipynb", "2026-01-01T09:00:00Z").Replace("file_path", "notebook_path"));
        Put(sub + "agent-x2.meta.json", """{"agentType":"Plan","requestShape":"background"}""");
        Put(sub + "agent-x3.meta.json", "{bad");
        var work = TranscriptWork.Read(Tmp, sid, ProjectDir);
        Assert.Equal([("/p/a.cs", ""), ("/p/c.ipynb", "Explore")], work.Files.Select(f => (f.Path, string.Join(",", f.Authors))));
        // "finished" maps to Concluida. A background request shape is flagged and still in
        // progress. Unparsable meta is skipped. The last number counts the agent's edits.
        Assert.Equal([
            new DelegatedTask("x1", "Explore", "olhar", false, TaskState.Concluida, 1),
            new DelegatedTask("x2", "Plan", null, true, TaskState.EmAndamento, 0)], work.Tasks);
        Assert.Empty(TranscriptWork.Read(Tmp, Guid.NewGuid(), ProjectDir).Files);
    }
}
