using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Estaleiro.Core.Browser;
using Estaleiro.Core.Claude;
using Estaleiro.Core.Collector;
using Estaleiro.Core.Printers;
using Estaleiro.Core.Secrets;
using Estaleiro.Core.Sessions;
using Xunit;

namespace Tests.Core;

/// The collector over loopback HTTP, as SessionManager wires it, and the settings and plugin that point claude at it.
public sealed class CollectorTests : Scratch, IDisposable
{
	/// <summary>
	/// The nine hook events the settings register; tests compare them as a set and, end to end, in
	/// posting order.
	/// </summary>
	static readonly string[] Nine = ["SessionStart", "UserPromptSubmit", "PreToolUse", "PostToolUse", "Notification",
		"Stop", "StopFailure", "SubagentStop", "SessionEnd"];
	/// <summary>
	/// A PreToolUse payload for AskUserQuestion with one question, "Qual?", and one option, "A";
	/// answers are keyed by that question text.
	/// </summary>
	const string Ask = """{"hook_event_name":"PreToolUse","tool_name":"AskUserQuestion","tool_input":{"questions":[{"question":"Qual?","header":"Q","options":[{"label":"A","description":""}]}]}}""";

	readonly CollectorServer _s;
	readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
	/// <summary>
	/// Hook is raised on server threads, so the tests read what arrived from a concurrent queue.
	/// </summary>
	readonly ConcurrentQueue<(Guid Tab, HookEvent Ev)> _hooks = new();
	readonly Guid _tab = Guid.NewGuid();

	public CollectorTests()
	{
		// The status line echoes what it got, so each test sees tab, PID and JSON arrive.
		_s = new CollectorServer((tab, pid, json) =>
			Task.FromResult<string?>($"{tab}|{pid ?? "null"}|{json.GetProperty("model").GetString()}"));
		_s.Hook += (tab, ev) => _hooks.Enqueue((tab, ev));
		// Tests read _s.Port rather than assume a port, since the server chooses it.
		_s.Start(0);
	}

	void IDisposable.Dispose()
	{
		// The server goes first so held requests end before the client does. One test disposes it
		// already, so a second Dispose must be harmless.
		_s.Dispose();
		_http.Dispose();
		// Scratch's own Dispose runs last, after nothing uses the temp folder.
		Dispose();
	}

	Task<HttpResponseMessage> Send(HttpMethod method, string path, string body = "{}", string? key = null, CancellationToken ct = default)
	{
		var req = new HttpRequestMessage(method, $"http://127.0.0.1:{_s.Port}{path}") { Content = new StringContent(body) };
		// A null key sends the server's real key, "" sends no Authorization header at all, and
		// anything else is sent as given.
		if (key != "") req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + (key ?? _s.Key));
		return _http.SendAsync(req, ct);
	}

	Task<HttpResponseMessage> Post(string path, string body = "{}", string? key = null, CancellationToken ct = default) =>
		Send(HttpMethod.Post, path, body, key, ct);

	static async Task<(int, string)> Read(Task<HttpResponseMessage> r)
	{
		using var res = await r;
		return ((int)res.StatusCode, await res.Content.ReadAsStringAsync());
	}

	/// <summary>
	/// WhenAny never rethrows, so callers wrap tasks that end by cancelling in ContinueWith; only
	/// the 5 s limit fails the test.
	/// </summary>
	static async Task Within(Task task, string what) =>
		Assert.True(await Task.WhenAny(task, Task.Delay(5000)) == task, what);

	[Fact]
	public void Start_PreferredFree_BindsIt_TakenFallsBackToFreePort()
	{
		// The probe holds a port, so the second server must fall back to another one, and that one
		// must not be 0.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var taken = ((IPEndPoint)probe.LocalEndpoint).Port;
		using var second = new CollectorServer((_, _, _) => Task.FromResult<string?>(null));
		second.Start(taken);
		Assert.NotEqual(taken, second.Port);
		Assert.NotEqual(0, second.Port);
		probe.Stop();
		using var third = new CollectorServer((_, _, _) => Task.FromResult<string?>(null));
		// Once the probe is gone, the preferred port is taken as asked.
		third.Start(taken);
		Assert.Equal(taken, third.Port);
		// 64 hex digits is 32 bytes; each server gets its own key.
		Assert.Matches("^[0-9A-F]{64}$", third.Key);
		Assert.NotEqual(third.Key, second.Key);
	}

	[Fact]
	public async Task Hook_RaisesEventWithTab_PayloadNameWins_SessionStartBodyIsHookReply()
	{
		// A null reply still answers 200, with an empty body (see the PostToolUse call).
		_s.HookReply = (tab, ev) => ev.Name == "SessionStart" ? $$"""{"tab":"{{tab}}"}""" : null;
		// The route says Stop, the payload says SessionStart: the payload wins (Sessions.cs).
		Assert.Equal((200, $$"""{"tab":"{{_tab}}"}"""),
			await Read(Post($"/hook/Stop?tab={_tab}", """{"hook_event_name":"SessionStart","source":"startup"}""")));
		// This payload has no hook_event_name, so the name comes from the route.
		Assert.Equal((200, ""), await Read(Post($"/hook/PostToolUse?tab={_tab}", """{"tool_name":"Edit","tool_input":{"file_path":"a.cs"}}""")));
		var evs = _hooks.ToArray();
		Assert.Equal(2, evs.Length);
		Assert.Equal((_tab, "SessionStart", "startup"), (evs[0].Tab, evs[0].Ev.Name, evs[0].Ev.Source));
		Assert.Equal(("PostToolUse", "Edit", "a.cs"), (evs[1].Ev.Name, evs[1].Ev.Tool, evs[1].Ev.FilePath));
	}

	[Fact]
	public async Task Refusals_EmptyBodies_NoHookRaised()
	{
		// The handler is set so /mcp's 401 can only come from the key check.
		_s.Mcp = (_, _, _) => Task.FromResult<string?>("{}");
		Assert.Equal((401, ""), await Read(Post($"/hook/Stop?tab={_tab}", key: "00")));
		// An empty key means no header at all, not "Bearer " with nothing after it.
		Assert.Equal((401, ""), await Read(Post($"/hook/Stop?tab={_tab}", key: "")));
		Assert.Equal((401, ""), await Read(Post("/mcp", key: "00")));
		Assert.Equal((401, ""), await Read(Post($"/statusline?tab={_tab}", """{"model":"x"}""", key: "00")));
		// /hook and /statusline need a tab that parses as a Guid; /mcp does not (see the MCP
		// test).
		Assert.Equal((400, ""), await Read(Post("/hook/Stop?tab=nao-e-guid")));
		Assert.Equal((400, ""), await Read(Post("/hook/Stop")));
		Assert.Equal((400, ""), await Read(Post("/statusline", """{"model":"x"}""")));
		// Both bodies fail: one is not JSON, the other is JSON but not an object.
		Assert.Equal((400, ""), await Read(Post($"/hook/Stop?tab={_tab}", "{nao json")));
		Assert.Equal((400, ""), await Read(Post($"/hook/Stop?tab={_tab}", "[1]")));
		Assert.Equal((404, ""), await Read(Post("/outra")));
		Assert.Equal((405, ""), await Read(Send(HttpMethod.Get, "/mcp")));
		Assert.Equal((405, ""), await Read(Send(HttpMethod.Delete, "/mcp")));
		// No refused request may reach the Hook event.
		Assert.Empty(_hooks);
	}

	[Fact]
	public async Task StatusLine_PassesTabPidAndJson_BodyIsLine_EmptyPidIsNull()
	{
		// The non-ASCII model name must come back intact, which the UTF-8 content type carries.
		using var res = await Post($"/statusline?tab={_tab}&pid=4321", """{"model":"Opus ção"}""");
		Assert.Equal("text/plain; charset=utf-8", res.Content.Headers.ContentType!.ToString());
		Assert.Equal($"{_tab}|4321|Opus ção", await res.Content.ReadAsStringAsync());
		// "pid=" with nothing after it reaches the status line delegate as null.
		Assert.Equal((200, $"{_tab}|null|m"), await Read(Post($"/statusline?tab={_tab}&pid=", """{"model":"m"}""")));
	}

	[Fact]
	public async Task Mcp_CallReachesTool_NotificationIs202_TabOptional()
	{
		// The tool tree as SessionManager builds it, minus the sets that need Windows; no vault file is touched.
		var mcp = new SecretsMcp(new SecretStore(Path.Combine(Tmp, "segredos.dat")), null!, new McpToolSet(new PrintersMcp(() => [])));
		var tabs = new ConcurrentQueue<Guid?>();
		// HandleAsync returns null for a notification; the server then answers 202 with an empty
		// body.
		_s.Mcp = (body, tab, ct) => { tabs.Enqueue(tab); return mcp.HandleAsync(body, tab, ct)!; };

		var (status, call) = await Read(Post($"/mcp?tab={_tab}", """{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"impressoras_status","arguments":{}}}"""));
		Assert.Equal(200, status);
		Assert.StartsWith("Nenhuma impressora configurada.", (string)JsonNode.Parse(call)!["result"]!["content"]![0]!["text"]!);
		// "tab=x" is not a Guid, yet /mcp still answers and passes the tab as null.
		Assert.Equal((202, ""), await Read(Post("/mcp?tab=x", """{"jsonrpc":"2.0","method":"notifications/initialized"}""")));
		Assert.Equal(new Guid?[] { _tab, null }, tabs.ToArray());
	}

	[Fact]
	public async Task AskUserQuestion_HookRaisedFirst_HoldAnswersWithReply_NoQuestionFallsToHookReply()
	{
		var answer = new TaskCompletionSource<IReadOnlyDictionary<string, string>>();
		var asked = new TaskCompletionSource<int>();
		// As SessionManager.AskInChat: parse, wait for the person, then build the reply from the same JSON.
		_s.Question = async (tab, hook, gone) =>
		{
			// A count of 1 here shows the Hook event was raised before the question was asked.
			asked.SetResult(_hooks.Count);
			var questions = AskQuestions.Parse(hook)!;
			var answers = await answer.Task;
			return AskQuestions.Reply(hook, questions, answers);
		};
		_s.HookReply = (_, _) => "ao-hook";
		var held = Read(Post($"/hook/PreToolUse?tab={_tab}", Ask));
		Assert.Equal(1, await asked.Task.WaitAsync(TimeSpan.FromSeconds(5)));
		// The request stays open until the person answers.
		Assert.False(held.IsCompleted);
		answer.SetResult(new Dictionary<string, string> { ["Qual?"] = "A" });
		var (status, body) = await held;
		Assert.Equal(200, status);
		var output = JsonNode.Parse(body)!["hookSpecificOutput"]!;
		Assert.Equal("allow", (string)output["permissionDecision"]!);
		Assert.Equal("A", (string)output["updatedInput"]!["answers"]!["Qual?"]!);
		Assert.Equal((_tab, "AskUserQuestion"), (_hooks.First().Tab, _hooks.First().Ev.Tool));

		// With no Question handler, AskUserQuestion falls through to HookReply like any other
		// hook.
		_s.Question = null;
		Assert.Equal((200, "ao-hook"), await Read(Post($"/hook/PreToolUse?tab={_tab}", Ask)));
	}

	[Fact]
	public async Task AskUserQuestion_ReleasedWhenClientLeaves_AndOnDispose()
	{
		var tokens = new ConcurrentQueue<CancellationToken>();
		var entered = new SemaphoreSlim(0);
		_s.Question = async (_, _, gone) =>
		{
			tokens.Enqueue(gone);
			entered.Release();
			// Returns only when the server cancels the token it gave.
			await Task.Delay(Timeout.Infinite, gone);
			return null;
		};
		using var cts = new CancellationTokenSource();
		var dropped = Post($"/hook/PreToolUse?tab={_tab}", Ask, ct: cts.Token);
		Assert.True(await entered.WaitAsync(5000));
		cts.Cancel();
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dropped);
		var first = tokens.Single();
		// The client's disconnect must cancel the held question's token within 5 s.
		await Within(Task.Delay(Timeout.Infinite, first).ContinueWith(_ => { }), "client gone: token not cancelled");

		var kept = Post($"/hook/PreToolUse?tab={_tab}", Ask);
		Assert.True(await entered.WaitAsync(5000));
		var second = tokens.Last();
		Assert.False(second.IsCancellationRequested);
		_s.Dispose();
		// Dispose cancels held tokens before it returns; this is checked right after, with no
		// wait.
		Assert.True(second.IsCancellationRequested);
		await Within(kept.ContinueWith(_ => { }), "dispose: held request not ended");
	}

	[Fact]
	public async Task DelegateThrows_500_ServerStillServes()
	{
		_s.HookReply = (_, ev) => ev.Name == "Stop" ? throw new InvalidOperationException("x") : "ok";
		Assert.Equal((500, ""), await Read(Post($"/hook/Stop?tab={_tab}")));
		Assert.Equal((200, "ok"), await Read(Post($"/hook/SessionStart?tab={_tab}")));
	}

	[Fact]
	public async Task KeepAlive_TwoRequestsOneConnection_Expect100ContinueBeforeBody()
	{
		// The reply body is the event name. These bodies carry none, so it names the route.
		_s.HookReply = (_, ev) => ev.Name;
		using var tcp = new TcpClient();
		await tcp.ConnectAsync(IPAddress.Loopback, _s.Port);
		var net = tcp.GetStream();
		var body = Encoding.UTF8.GetBytes("{\"pad\":\"" + new string('x', 2_000_000) + "\"}");
		// Writes the request line and headers, ending with the blank line. "extra" is one more
		// header line placed before it.
		Task Head(string ev, string extra) => net.WriteAsync(Encoding.ASCII.GetBytes(
			$"POST /hook/{ev}?tab={_tab} HTTP/1.1\r\nHost: x\r\nAuthorization: Bearer {_s.Key}\r\nContent-Length: {body.Length}\r\n{extra}\r\n")).AsTask();
		// Reads one byte at a time so nothing of the next response is consumed.
		async Task<string> Reply()
		{
			var sb = new StringBuilder();
			var one = new byte[1];
			// Up to the end of the header block, then the body by its length.
			while (!sb.ToString().EndsWith("\r\n\r\n") && await net.ReadAsync(one) == 1) sb.Append((char)one[0]);
			var len = System.Text.RegularExpressions.Regex.Match(sb.ToString(), @"Content-Length: (\d+)");
			// The 100 Continue interim reply has no Content-Length, so only its header block is
			// read.
			if (len.Success) { var b = new byte[int.Parse(len.Groups[1].Value)]; await net.ReadExactlyAsync(b); sb.Append(Encoding.UTF8.GetString(b)); }
			return sb.ToString();
		}
		// The interim reply comes before any body byte is sent.
		await Head("Stop", "Expect: 100-continue\r\n");
		// If the server waited for the body before answering, this would time out after 5 s.
		Assert.StartsWith("HTTP/1.1 100 Continue", await Reply().WaitAsync(TimeSpan.FromSeconds(5)));
		await net.WriteAsync(body);
		var first = await Reply();
		Assert.StartsWith("HTTP/1.1 200", first);
		Assert.EndsWith("\r\n\r\nStop", first);
		// A second request on the same connection, this time with no Expect header.
		await Head("SubagentStop", "");
		await net.WriteAsync(body);
		Assert.EndsWith("\r\n\r\nSubagentStop", await Reply());
		Assert.Equal(2, _hooks.Count);
	}

	[Fact]
	public void Node_NineEvents_EachPostsToItsRoute_ToolEventsMatchAll_OnlyPreToolUseLongTimeout()
	{
		var node = CollectorSettings.Node(7340, "K3Y", "C:/Program Files/Git/mingw64/bin/curl.exe");
		var hooks = node["hooks"]!.AsObject();
		Assert.Equal(Nine.Order(), hooks.Select(h => h.Key).Order());
		// The curl path is quoted because it contains spaces. --data-binary @- posts the hook's
		// stdin unchanged.
		const string post = "\"C:/Program Files/Git/mingw64/bin/curl.exe\" -s --data-binary @- -H \"Authorization: Bearer K3Y\" ";
		foreach (var e in Nine)
		{
			var entry = hooks[e]!.AsArray().Single()!;
			// Only the two tool events take a matcher, "*", so every tool fires them.
			Assert.Equal(e is "PreToolUse" or "PostToolUse" ? "*" : null, (string?)entry["matcher"]);
			var hook = entry["hooks"]!.AsArray().Single()!;
			Assert.Equal("command", (string)hook["type"]!);
			// $ESTALEIRO_TAB is left for the shell to expand when the hook runs.
			Assert.Equal(post + $"\"http://127.0.0.1:7340/hook/{e}?tab=$ESTALEIRO_TAB\"", (string)hook["command"]!);
			// 86400 s is 24 h. This is room for a question held open until the person answers;
			// other events keep the default.
			Assert.Equal(e == "PreToolUse" ? 86400 : (int?)null, (int?)hook["timeout"]);
		}
		Assert.Equal("command", (string)node["statusLine"]!["type"]!);
		Assert.Equal(post + "\"http://127.0.0.1:7340/statusline?tab=$ESTALEIRO_TAB&pid=$CLAUDE_PID\"", (string)node["statusLine"]!["command"]!);
		// Output leaves & and quotes readable in the settings file.
		Assert.Contains("statusline?tab=$ESTALEIRO_TAB&pid=$CLAUDE_PID\\\"\"", node.ToJsonString(CollectorSettings.Output));
	}

	static async Task<string> Bash(string command, string stdin, params (string, string)[] env)
	{
		var psi = new ProcessStartInfo("bash") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
		psi.ArgumentList.Add("-c");
		psi.ArgumentList.Add(command);
		foreach (var (k, v) in env) psi.Environment[k] = v;
		using var p = Process.Start(psi)!;
		// stdin is closed after writing so curl's "@-" sees end of input.
		await p.StandardInput.WriteAsync(stdin);
		p.StandardInput.Close();
		// stdout is read to the end before waiting for exit, so a full pipe cannot block the
		// child.
		var output = await p.StandardOutput.ReadToEndAsync();
		await p.WaitForExitAsync();
		return output;
	}

	[Fact]
	public async Task EndToEnd_ExactSettingsThroughBashAndCurl_NineEventsAndStatusLine()
	{
		_s.HookReply = (_, ev) => ev.Name == "SessionStart" ? ProjectMapReply : null;
		// A bare "curl" is found through PATH; this test needs bash and curl there.
		var node = CollectorSettings.Node(_s.Port, _s.Key, "curl");
		var env = ("ESTALEIRO_TAB", _tab.ToString());
		foreach (var e in Nine)
		{
			var cmd = (string)node["hooks"]![e]![0]!["hooks"]![0]!["command"]!;
			// curl -s prints only the body, which is empty for every event but SessionStart.
			Assert.Equal(e == "SessionStart" ? ProjectMapReply : "", await Bash(cmd, """{"session_id":"s1"}""", env));
		}
		Assert.Equal(Nine, _hooks.Select(h => h.Ev.Name));
		// session_id comes from the stdin payload; the tab comes from the environment through the
		// URL.
		Assert.All(_hooks, h => Assert.Equal((_tab, "s1"), (h.Tab, h.Ev.SessionId)));
		var line = await Bash((string)node["statusLine"]!["command"]!, """{"model":"Opus"}""", env, ("CLAUDE_PID", "77"));
		Assert.Equal($"{_tab}|77|Opus", line);
	}

	const string ProjectMapReply = """{"hookSpecificOutput":{"hookEventName":"SessionStart","additionalContext":"c"}}""";

	static string Template()
	{
		// The template lives in the checkout; walk up from the test assembly to find it.
		for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
			if (Directory.Exists(Path.Combine(d.FullName, "Estaleiro", "plugin")))
				return Path.Combine(d.FullName, "Estaleiro", "plugin");
		// Reached only when no ancestor of the test binaries has Estaleiro/plugin.
		throw new DirectoryNotFoundException("Estaleiro/plugin");
	}

	[Fact]
	public async Task PluginTemplate_Prepared_McpDeclarationReachesRunningServer_SkillsListed()
	{
		var tokens = new Dictionary<string, string>
		{
			["{{NAVEGADOR}}"] = "http://127.0.0.1:9229",
			["{{COLETOR}}"] = $"http://127.0.0.1:{_s.Port}",
			["{{CHAVE}}"] = _s.Key,
			["{{DADOS}}"] = "C:/Users/p/AppData/Roaming/Estaleiro",
		};
		var dir = Path.Combine(Tmp, "plugin");
		Assert.Equal(dir, BrowserPlugin.Prepare(Template(), dir, tokens));
		Assert.Equal("estaleiro", (string)JsonNode.Parse(File.ReadAllText(Path.Combine(dir, ".claude-plugin", "plugin.json")))!["name"]!);
		// Every placeholder in .md and .json files must be replaced.
		foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(".md") || f.EndsWith(".json")))
			Assert.DoesNotContain("{{", File.ReadAllText(f));

		var server = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, ".mcp.json")))!["mcpServers"]!["estaleiro"]!;
		Assert.Equal("http", (string)server["type"]!);
		var url = (string)server["url"]!;
		// The doubled braces yield a literal ${ESTALEIRO_TAB}, left for claude to expand.
		Assert.Equal($"http://127.0.0.1:{_s.Port}/mcp?tab=${{ESTALEIRO_TAB}}", url);
		// What claude does with the declaration: expand ${ESTALEIRO_TAB}, post with the declared header.
		Guid? seen = null;
		var mcp = new SecretsMcp(new SecretStore(Path.Combine(Tmp, "segredos.dat")), null!);
		_s.Mcp = (body, tab, ct) => { seen = tab; return mcp.HandleAsync(body, tab, ct)!; };
		var req = new HttpRequestMessage(HttpMethod.Post, url.Replace("${ESTALEIRO_TAB}", _tab.ToString()))
		{
			Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"ping"}"""),
		};
		// The header is taken from the declaration, so only a correctly substituted key gets past
		// the 401.
		req.Headers.TryAddWithoutValidation("Authorization", (string)server["headers"]!["Authorization"]!);
		Assert.Equal((200, """{"jsonrpc":"2.0","id":1,"result":{}}"""), await Read(_http.SendAsync(req)));
		Assert.Equal(_tab, seen);

		// Only the plugin's skills are checked; they are listed under the "estaleiro:" prefix.
		var skills = SlashCommands.For(Sub("proj"), null, Sub("user"), dir).Where(c => c.Name.StartsWith("estaleiro:")).ToList();
		Assert.Equal(new[] { "estaleiro:buscar-skills", "estaleiro:configure", "estaleiro:navegador", "estaleiro:projetos", "estaleiro:whatsapp" },
			skills.Select(c => c.Name).Order());
		Assert.All(skills, c => Assert.NotEmpty(c.Description));
		Assert.Contains("http://127.0.0.1:9229", File.ReadAllText(Path.Combine(dir, "skills", "navegador", "SKILL.md")));
		// The data folder token lands inside skill text as part of a longer path.
		Assert.Contains("C:/Users/p/AppData/Roaming/Estaleiro/whatsapp/ultimo-envio.txt", File.ReadAllText(Path.Combine(dir, "skills", "whatsapp", "SKILL.md")));
	}
}
