using System.Diagnostics;
using System.Text.Json;
using Estaleiro.Core.Collector;
using Estaleiro.Core.Sessions;
using Estaleiro.Core.Usage;
using Xunit;

namespace Tests.Core;

public class SessionStateTests
{
    static readonly DateTime T0 = new(2026, 5, 1, 12, 0, 0);
    int _tick;

    internal static HookEvent E(string name, object? payload = null)
        => HookEvent.Parse(name, JsonSerializer.SerializeToElement(payload ?? new { }))!;

    SessionState Run(params HookEvent[] events)
    {
        var s = new SessionState();
        foreach (var e in events) s.Apply(e, T0.AddSeconds(++_tick));
        return s;
    }

    [Fact]
    public void Parse_PayloadNameWins_FieldsRead()
    {
        var e = E("Stop", new { hook_event_name = "SessionStart", source = "compact", session_id = "s1" });
        Assert.Equal(("SessionStart", "compact", "s1"), (e.Name, e.Source, e.SessionId));
        Assert.Null(HookEvent.Parse("Stop", JsonSerializer.SerializeToElement(new[] { 1 })));
        Assert.Null(HookEvent.Parse("", JsonSerializer.SerializeToElement(new { })));
        var pre = E("PreToolUse", new { tool_name = "Task", agent_id = "a1", agent_type = "Plan", tool_input = new { subagent_type = "Explore", description = "buscar", notebook_path = "/n.ipynb" } });
        Assert.Equal(("Task", true, "a1", "Plan", "Explore", "buscar", "/n.ipynb"), (pre.Tool, pre.FromSubagent, pre.AgentId, pre.AgentType, pre.SubagentType, pre.Description, pre.FilePath));
        Assert.Null(E("PreToolUse", new { tool_name = "Edit", tool_input = new { description = "d" } }).Description);
        var post = E("PostToolUse", new { tool_name = "Agent", tool_response = new { agentId = "x", isAsync = true } });
        Assert.Equal(("x", true, false), (post.Launched, post.AsyncAgent, post.FromSubagent));
        Assert.False(E("PostToolUse", new { tool_name = "Agent", tool_response = new { agentId = "x", isAsync = "true" } }).AsyncAgent);
        Assert.Null(E("PreToolUse", new { tool_name = "Agent", tool_response = new { agentId = "x" } }).Launched);
    }

    [Fact]
    public void Parse_NotificationTypeInferred()
    {
        Assert.Equal("elicitation_dialog", E("Notification", new { notification_type = "elicitation_dialog", message = "permission" }).NotificationType);
        Assert.Equal("permission_prompt", E("Notification", new { message = "Claude needs your Permission to use Bash (idle)" }).NotificationType);
        Assert.Equal("idle_prompt", E("Notification", new { message = "Claude is waiting for your input" }).NotificationType);
        Assert.Equal("other", E("Notification", new { }).NotificationType);
        Assert.Null(E("Stop", new { message = "permission" }).NotificationType);
    }

    [Fact]
    public void Apply_PromptWorking_StopConcluida_EndEncerrada()
    {
        var s = Run(E("SessionStart"));
        Assert.Equal(SessionStatus.Pronta, s.Status);
        s.Apply(E("UserPromptSubmit"), T0.AddMinutes(1));
        Assert.Equal((SessionStatus.Trabalhando, T0.AddMinutes(1)), (s.Status, s.Since));
        s.Apply(E("PostToolUse", new { tool_name = "Bash" }), T0.AddMinutes(2));
        Assert.Equal(T0.AddMinutes(1), s.Since);
        s.Apply(E("Stop"), T0.AddMinutes(3));
        Assert.Equal(SessionStatus.Concluida, s.Status);
        s.Apply(E("SessionEnd"), T0.AddMinutes(4));
        Assert.Equal(SessionStatus.Encerrada, s.Status);
        s.Apply(E("Unknown"), T0.AddMinutes(5));
        Assert.Equal((SessionStatus.Encerrada, 6), (s.Status, s.EventCount));
    }

    [Fact]
    public void Apply_AskUserQuestion_AguardandoPergunta_ThenPlanKeepsSince()
    {
        var s = Run(E("UserPromptSubmit"), E("PreToolUse", new { tool_name = "AskUserQuestion" }));
        Assert.Equal((SessionStatus.Aguardando, WaitReason.Pergunta), (s.Status, s.Reason));
        var since = s.Since;
        s.Apply(E("PreToolUse", new { tool_name = "ExitPlanMode" }), T0.AddHours(1));
        Assert.Equal((SessionStatus.Aguardando, WaitReason.Plano, since), (s.Status, s.Reason, s.Since));
        // A subagent's activity does not clear the main session's wait.
        s.Apply(E("PreToolUse", new { tool_name = "Read", agent_id = "a" }), T0.AddHours(1));
        Assert.Equal(WaitReason.Plano, s.Reason);
        s.Apply(E("PostToolUse", new { tool_name = "ExitPlanMode" }), T0.AddHours(1));
        Assert.Equal((SessionStatus.Trabalhando, WaitReason.Nenhum), (s.Status, s.Reason));
    }

    [Fact]
    public void Apply_PermissionPinnedToSubagent()
    {
        var s = Run(E("UserPromptSubmit"), E("PreToolUse", new { tool_name = "Bash", agent_id = "b" }), E("PreToolUse", new { tool_name = "Bash", agent_id = "a" }),
            E("Notification", new { notification_type = "permission_prompt" }));
        Assert.Equal((SessionStatus.Aguardando, WaitReason.Permissao), (s.Status, s.Reason));
        s.Apply(E("PostToolUse", new { tool_name = "Bash", agent_id = "b" }), T0);
        Assert.Equal(WaitReason.Permissao, s.Reason);
        s.Apply(E("PostToolUse", new { tool_name = "Bash", agent_id = "a" }), T0);
        Assert.Equal((SessionStatus.Trabalhando, WaitReason.Nenhum), (s.Status, s.Reason));
        s.Apply(E("Notification", new { notification_type = "elicitation_dialog" }), T0);
        Assert.Equal(WaitReason.Informacao, s.Reason);
    }

    [Fact]
    public void Apply_StopWithAsyncAgent_StaysWorking_IdleOnlyWithoutAgents()
    {
        var launch = E("PostToolUse", new { tool_name = "Agent", tool_response = new { agentId = "bg", isAsync = true } });
        var s = Run(E("UserPromptSubmit"), launch, E("Stop"));
        Assert.Equal(SessionStatus.Trabalhando, s.Status);
        s.Apply(E("Notification", new { notification_type = "idle_prompt" }), T0);
        Assert.Equal(SessionStatus.Trabalhando, s.Status);
        s.Apply(E("SubagentStop", new { agent_id = "bg" }), T0);
        s.Apply(E("Notification", new { notification_type = "idle_prompt" }), T0);
        Assert.Equal(SessionStatus.Concluida, s.Status);
        // A stopped agent is not registered again by a late event.
        s.Apply(launch, T0);
        s.Apply(E("Stop"), T0);
        Assert.Equal(SessionStatus.Concluida, s.Status);
    }

    [Fact]
    public void Apply_StopFailureRateLimit_LimitHit()
    {
        var s = Run(E("UserPromptSubmit"), E("PostToolUse", new { tool_name = "Agent", tool_response = new { agentId = "bg", isAsync = true } }),
            E("StopFailure", new { error = "rate_limit" }));
        Assert.Equal((SessionStatus.Concluida, true), (s.Status, s.LimitHit));
        s.Apply(E("UserPromptSubmit"), T0);
        Assert.False(s.LimitHit);
        s.Apply(E("StopFailure", new { error = "server_error" }), T0);
        Assert.False(s.LimitHit);
    }

    [Fact]
    public void Apply_CompactKeepsState_OtherSessionStartResets()
    {
        var s = Run(E("UserPromptSubmit"), E("PostToolUse", new { tool_name = "Task", tool_response = new { agentId = "bg", isAsync = true } }),
            E("SessionStart", new { source = "compact" }), E("Stop"));
        Assert.Equal(SessionStatus.Trabalhando, s.Status);
        s.Apply(E("SessionStart", new { source = "clear" }), T0);
        Assert.Equal(SessionStatus.Pronta, s.Status);
        s.Apply(E("UserPromptSubmit"), T0);
        s.Apply(E("Stop"), T0);
        Assert.Equal(SessionStatus.Concluida, s.Status);
    }

    [Fact]
    public void Interrupted_DropsSyncAgents()
    {
        var s = Run(E("UserPromptSubmit"), E("PreToolUse", new { tool_name = "Read", agent_id = "sync" }));
        s.Interrupted(T0);
        Assert.Equal(SessionStatus.Pronta, s.Status);
        s = Run(E("UserPromptSubmit"), E("PreToolUse", new { tool_name = "Read", agent_id = "sync" }),
            E("PostToolUse", new { tool_name = "Agent", tool_response = new { agentId = "bg", isAsync = true } }),
            E("PreToolUse", new { tool_name = "AskUserQuestion" }));
        s.Interrupted(T0);
        Assert.Equal((SessionStatus.Trabalhando, WaitReason.Nenhum), (s.Status, s.Reason));
        var done = Run(E("Stop"));
        done.Interrupted(T0.AddDays(1));
        Assert.Equal((SessionStatus.Concluida, T0.AddSeconds(_tick)), (done.Status, done.Since));
    }
}

public class SessionWorkTests
{
    static HookEvent E(string name, object? payload = null) => SessionStateTests.E(name, payload);

    [Fact]
    public void Apply_DelegationLifecycle()
    {
        var w = new SessionWork("/p");
        w.Apply(E("UserPromptSubmit"));
        w.Apply(E("PreToolUse", new { tool_name = "Task", tool_input = new { subagent_type = "Explore", description = "buscar" } }));
        w.Apply(E("PreToolUse", new { tool_name = "Task", tool_input = new { subagent_type = "Explore", description = "outra" } }));
        w.Apply(E("PreToolUse", new { tool_name = "Read", agent_id = "x", agent_type = "explore" }));
        Assert.Equal([new Actor(null, null, false), new Actor("explore", "buscar", true)], w.Actors(SessionStatus.Trabalhando));
        Assert.Equal([new Actor(null, null, false), new Actor("explore", "buscar", false)], w.Actors(SessionStatus.Aguardando));
        w.Apply(E("PostToolUse", new { tool_name = "Edit", agent_id = "x", agent_type = "explore", tool_input = new { file_path = "a.cs" } }));
        w.Apply(E("PostToolUse", new { tool_name = "Write", tool_input = new { file_path = "/p/a.cs" } }));
        w.Apply(E("PostToolUse", new { tool_name = "Read", tool_input = new { file_path = "/p/r.cs" } }));
        w.Apply(E("SubagentStop", new { agent_id = "x" }));
        w.Apply(E("PostToolUse", new { tool_name = "Agent", tool_input = new { subagent_type = "Plan", description = "plano" }, tool_response = new { agentId = "y", isAsync = true } }));
        Assert.Equal([
            new DelegatedTask("x", "explore", "buscar", false, TaskState.Concluida, 1),
            new DelegatedTask("y", "Plan", "plano", true, TaskState.EmAndamento, 0)], w.Tasks);
        Assert.Equal([("/p/a.cs", "explore,")], w.Files.Select(f => (f.Path, string.Join(",", f.Authors))));
        Assert.Equal([new Actor(null, null, true), new Actor("Plan", "plano", true)], w.Actors(SessionStatus.Trabalhando));
        Assert.True(w.Delegated);
        // A synchronous response for an unseen task is already done.
        w.Apply(E("PostToolUse", new { tool_name = "Task", tool_response = new { agentId = "z" } }));
        Assert.Equal(TaskState.Concluida, w.Tasks[^1].State);
    }

    [Fact]
    public void Interrupted_RunningBecomeInterrompida_BackgroundUntilEnded()
    {
        var w = new SessionWork("/p");
        w.Apply(E("PreToolUse", new { tool_name = "Read", agent_id = "s", agent_type = "Explore" }));
        w.Apply(E("PostToolUse", new { tool_name = "Agent", tool_response = new { agentId = "bg", isAsync = true } }));
        w.Interrupted();
        Assert.Equal([TaskState.Interrompida, TaskState.EmAndamento], w.Tasks.Select(t => t.State));
        Assert.Equal([new Actor(null, null, false), new Actor("subagente", null, true)], w.Actors(SessionStatus.Trabalhando));
        w.Apply(E("PreToolUse", new { tool_name = "Read", agent_id = "s" }));
        Assert.Equal(TaskState.EmAndamento, w.Tasks[0].State);
        w.Ended();
        Assert.Equal([TaskState.Interrompida, TaskState.Interrompida], w.Tasks.Select(t => t.State));
        // An announcement left at the end of a turn does not name a later subagent.
        w.Apply(E("PreToolUse", new { tool_name = "Task", tool_input = new { subagent_type = "Plan", description = "velho" } }));
        w.Apply(E("Stop"));
        w.Apply(E("PreToolUse", new { tool_name = "Read", agent_id = "n", agent_type = "Plan" }));
        Assert.Null(w.Tasks[^1].Description);
    }

    [Fact]
    public void MergeHistory_OlderRunningBecomeInterrompida()
    {
        var older = new SessionWork("/p");
        older.AddTask(new DelegatedTask("a", "Explore", null, false, TaskState.EmAndamento, 0));
        older.AddTask(new DelegatedTask("b", "Plan", null, false, TaskState.Concluida, 0));
        older.AddEdit("/p/x.cs", "Explore", "a");
        older.AddEdit("/p/y.cs", SessionWork.Main, null);
        var w = new SessionWork("/p");
        w.AddTask(new DelegatedTask("b", "Plan", null, false, TaskState.EmAndamento, 0));
        w.AddEdit("/P/X.cs", SessionWork.Main, null);
        w.MergeHistory(older);
        Assert.Equal([("a", TaskState.Interrompida, 1), ("b", TaskState.EmAndamento, 0)], w.Tasks.Select(t => (t.Id, t.State, t.Files)));
        Assert.Equal([("/P/X.cs", ",Explore"), ("/p/y.cs", "")], w.Files.Select(f => (f.Path, string.Join(",", f.Authors))));
    }

    [Fact]
    public void WorkText_State_Delegations_Authors_Files()
    {
        Assert.Equal(["em andamento", "concluída", "interrompida"], new[] { TaskState.EmAndamento, TaskState.Concluida, TaskState.Interrompida }.Select(WorkText.State));
        Assert.Equal(["Ana delegou 2 tarefas ao Explore", "Ana delegou 1 tarefa ao Plan"], WorkText.Delegations("Ana", [
            new("1", "Explore", null, false, TaskState.Concluida, 0), new("2", "Plan", null, false, TaskState.Concluida, 0),
            new("3", "explore", null, false, TaskState.Concluida, 0)]));
        Assert.Equal(["Ana", "Explore"], WorkText.Authors([SessionWork.Main, "Explore"], "Ana", true));
        Assert.Empty(WorkText.Authors([SessionWork.Main], "Ana", false));
        Assert.Equal(("1 arquivo", "0 arquivos"), (WorkText.Files(1), WorkText.Files(0)));
    }
}

public class AgentActivityTests
{
    [Fact]
    public void AgentActivity_Of_MergesByNameIgnoringCase()
    {
        var act = AgentActivity.Of([
            ("Ana", [new Actor(null, null, true), new Actor("Explore", "buscar", true), new Actor("Plan", "x", false)]),
            ("ana", [new Actor(null, null, true), new Actor("explore", "ler", true)]),
        ]);
        Assert.Equal(["Ana", "Explore"], act.Keys);
        Assert.Equal("2 em paralelo", act["ANA"].Doing);
        Assert.Equal("2 em paralelo · buscar", act["Explore"].Doing);
        Assert.Equal("só", new AgentActivity(1, ["só"]).Doing);
        Assert.Null(new AgentActivity(1, []).Doing);
    }

    [Fact]
    public void FileOpen_Command_CodeOrExplorer()
    {
        Assert.Equal(("code.cmd", "-g \"C:\\a.cs:12\""), FileOpen.Command(@"C:\a.cs", true, 12));
        Assert.Equal(("code.cmd", "-g \"C:\\a.cs\""), FileOpen.Command(@"C:\a.cs", true, 0));
        Assert.Equal(("explorer.exe", "/select,\"C:\\100%\\a.cs\""), FileOpen.Command(@"C:\100%\a.cs", true, 3));
        Assert.Equal(("explorer.exe", "/select,\"C:\\a.cs\""), FileOpen.Command(@"C:\a.cs", false));
    }
}

public class StatusLineRelayTests : Scratch
{
    static readonly UsageSnapshot Usage = new("Opus", 42.5, new Quota(10.4, DateTimeOffset.UnixEpoch), new Quota(43.5, DateTimeOffset.UnixEpoch), DateTimeOffset.UnixEpoch);
    const string Own = "repo │ Opus │ ctx 42% │ 5h 10% │ sem 44%";
    static StatusLineRelay Relay(string? cmd, double seconds = 10) => new(cmd, "/bin/bash", TimeSpan.FromSeconds(seconds));

    [Fact]
    public void OwnLine_Format_Rounding()
    {
        Assert.Equal(Own, StatusLineRelay.OwnLine(Usage, "/w/repo/"));
        Assert.Equal("x", StatusLineRelay.OwnLine(new(null, null, null, null, default), "x"));
    }

    [Fact]
    public async Task RenderAsync_NoCommandOrNoBash_OwnLine()
    {
        Assert.Equal(Own, await Relay(" ").RenderAsync("{}", null, Usage, "/w/repo"));
        Assert.Equal(Own, await new StatusLineRelay("echo hi", null, TimeSpan.FromSeconds(5)).RenderAsync("{}", null, Usage, "/w/repo"));
    }

    [Fact]
    public async Task RenderAsync_JsonOnStdin_PidInEnv()
    {
        var line = await Relay("printf '%s|%s|%s\\n\\n' \"$CLAUDE_PID\" \"$(cat)\" \"$PWD\"").RenderAsync("{\"a\":\"é\"}", "4242", Usage, Tmp);
        Assert.Equal("4242|{\"a\":\"é\"}|" + Tmp, line);
        // The source is asked on every render.
        var cmd = "echo um";
        var relay = new StatusLineRelay(() => cmd, "/bin/bash", TimeSpan.FromSeconds(10));
        Assert.Equal("um", await relay.RenderAsync(null, null, Usage, "/nope"));
        cmd = "echo dois";
        Assert.Equal("dois", await relay.RenderAsync(null, null, Usage, "/nope"));
    }

    [Fact]
    public async Task RenderAsync_NonZeroExitOrEmptyOutput_OwnLine()
    {
        Assert.Equal(Own, await Relay("echo parcial; exit 3").RenderAsync("{}", null, Usage, "/w/repo"));
        Assert.Equal(Own, await Relay("true").RenderAsync("{}", null, Usage, "/w/repo"));
        Assert.Equal(Own, await new StatusLineRelay("echo x", Path.Combine(Tmp, "sem-bash"), TimeSpan.FromSeconds(5)).RenderAsync("{}", null, Usage, "/w/repo"));
    }

    [Fact]
    public async Task RenderAsync_Timeout_KillsTree_OwnLine()
    {
        var pidFile = Path.Combine(Tmp, "pid");
        var sw = Stopwatch.StartNew();
        Assert.Equal(Own, await Relay($"sleep 30 & echo $! > '{pidFile}'; wait", 1).RenderAsync("{}", null, Usage, "/w/repo"));
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10));
        var pid = int.Parse(File.ReadAllText(pidFile).Trim());
        // Gone or a zombie; the entry can vanish between two reads once the orphan is reaped.
        bool Ended() { try { return File.ReadAllText($"/proc/{pid}/stat").Contains(") Z "); } catch (IOException) { return true; } }
        for (var i = 0; i < 50 && !Ended(); i++) await Task.Delay(100);
        Assert.True(Ended(), "the child sleep outlived the timeout");
    }

    [Fact]
    public void UserCommandFrom_RereadsOnMtimeChange()
    {
        var f = Put("settings.json", """{"statusLine":{"type":"command","command":"um"}}""");
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(f, t);
        var source = StatusLineRelay.UserCommandFrom(f);
        Assert.Equal("um", source());
        File.WriteAllText(f, """{"statusLine":{"command":"dois"}}""");
        File.SetLastWriteTimeUtc(f, t);
        Assert.Equal("um", source());
        File.SetLastWriteTimeUtc(f, t.AddSeconds(1));
        Assert.Equal("dois", source());
        File.WriteAllText(f, "{bad");
        Assert.Null(source());
        Assert.Null(StatusLineRelay.UserCommand(Path.Combine(Tmp, "none.json")));
        Assert.Null(StatusLineRelay.UserCommand(Put("b.json", """{"statusLine":{"command":3}}""")));
    }

    [Fact]
    public void LocateBash_HonoursClaudeCodeGitBashPath()
    {
        var bash = Put("bin/bash.exe");
        var old = Environment.GetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH");
        try
        {
            Environment.SetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH", bash);
            Assert.Equal(bash, StatusLineRelay.LocateBash());
        }
        finally { Environment.SetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH", old); }
    }
}
