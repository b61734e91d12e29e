using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Estaleiro.Core.Browser;
using Xunit;

namespace Tests.Core;

/// <summary>Stands in for the browser's CDP port: canned discovery JSON naming 127.0.0.1:port, and a
/// WebSocket that records what reaches it and answers each command.</summary>
sealed class FakeCdpBrowser : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port.
    /// </summary>
    readonly TcpListener _l = new(IPAddress.Loopback, 0);
    public readonly ConcurrentQueue<string> Paths = new(), Messages = new();
    public int Port => ((IPEndPoint)_l.LocalEndpoint).Port;

    public FakeCdpBrowser() { _l.Start(); _ = Accept(); }

    async Task Accept()
    {
        while (true)
        {
            TcpClient c;
            try { c = await _l.AcceptTcpClientAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Serve(c));
        }
    }

    async Task Serve(TcpClient c)
    {
        using var _ = c;
        var s = c.GetStream();
        var head = new List<byte>();
        var one = new byte[1];
        // The request head is read one byte at a time up to the blank line, so no WebSocket frame
        // bytes are swallowed before the stream is handed over.
        while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await s.ReadAsync(one) == 0) return;
            head.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString([.. head]).Split("\r\n");
        var path = lines[0].Split(' ')[1];
        Paths.Enqueue(path);
        var key = lines.FirstOrDefault(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))?.Split(':', 2)[1].Trim();
        if (key is not null)
        {
            // Sec-WebSocket-Accept is base64(SHA-1(key + fixed GUID)), as the WebSocket handshake
            // requires.
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            using var ws = WebSocket.CreateFromStream(s, new WebSocketCreationOptions { IsServer = true });
            try
            {
                while (await BrowserTests.Receive(ws) is { } text)
                {
                    Messages.Enqueue(text);
                    var m = JsonNode.Parse(text)!;
                    // getTargets includes the hidden HID so the proxy's filtering shows. Every
                    // other reply carries "de":"navegador", which marks that it reached the
                    // browser.
                    var reply = (string?)m["method"] == "Target.getTargets"
                        ? new JsonObject { ["id"] = (long)m["id"]!, ["result"] = JsonNode.Parse("""{"targetInfos":[{"targetId":"HID"},{"targetId":"P1"}]}""") }
                        : new JsonObject { ["id"] = (long)m["id"]!, ["result"] = new JsonObject { ["de"] = "navegador" } };
                    await ws.SendAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()), WebSocketMessageType.Text, true, default);
                }
            }
            catch (WebSocketException) { }
            return;
        }
        // Discovery URLs point at this port. One uses localhost, to show the proxy rewrites that
        // host form too. Any other path, such as a close, answers with a text tagged navegador.
        var body = path switch
        {
            "/json/version" => $$"""{"Browser":"Edge","webSocketDebuggerUrl":"ws://127.0.0.1:{{Port}}/devtools/browser/b1"}""",
            "/json/list" => $$"""[{"id":"HID","webSocketDebuggerUrl":"ws://127.0.0.1:{{Port}}/devtools/page/HID"},{"id":"P1","webSocketDebuggerUrl":"ws://localhost:{{Port}}/devtools/page/P1"}]""",
            _ => "Target is closing (navegador)",
        };
        var bytes = Encoding.UTF8.GetBytes(body);
        // One request per connection, so the client never reuses a closed socket.
        await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
        await s.WriteAsync(bytes);
    }

    public void Dispose() => _l.Stop();
}

sealed class FakeBackend(int port) : IBrowserBackend
{
    public readonly ConcurrentQueue<string> Calls = new();
    public bool Fail;
    int _n;
    public string? HiddenTargetId { get; set; } = "HID";
    public string? DefaultContextId { get; set; } = "CTX";
    public Task<int> EnsureStartedAsync() => Fail ? throw new InvalidOperationException("sem navegador") : Task.FromResult(port);
    /// <summary>
    /// Pages are numbered T1, T2 … across the instance, which makes created ids predictable in the
    /// assertions.
    /// </summary>
    public Task<string> CreatePageAsync(string url) { Calls.Enqueue("new " + url); return Task.FromResult("T" + ++_n); }
    // Targets it made (T…) are its own.
    public Task<bool> ClosePageAsync(string targetId) { Calls.Enqueue("close " + targetId); return Task.FromResult(targetId.StartsWith('T')); }
}

public class BrowserTests : IDisposable
{
    readonly FakeCdpBrowser _browser = new();
    readonly FakeBackend _backend;
    readonly CdpProxy _proxy;
    static readonly HttpClient Http = new();

    public BrowserTests()
    {
        _backend = new FakeBackend(_browser.Port);
        _proxy = new CdpProxy(_backend);
        // Port 0 asks for any free port.
        _proxy.Start(0);
    }

    public void Dispose() { _proxy.Dispose(); _browser.Dispose(); }

    internal static async Task<string?> Receive(WebSocket ws)
    {
        var buffer = new byte[64 * 1024];
        using var m = new MemoryStream();
        // A missing reply fails the test after five seconds instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer, cts.Token);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            m.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return Encoding.UTF8.GetString(m.ToArray());
    }

    static Task Send(WebSocket ws, string text) => ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);

    async Task<(HttpStatusCode, string)> Get(string path, string? host = null, HttpMethod? method = null)
    {
        using var req = new HttpRequestMessage(method ?? HttpMethod.Get, _proxy.Endpoint + path);
        // Overriding Host lets the tests reach the proxy's Host check.
        if (host is not null) req.Headers.Host = host;
        using var res = await Http.SendAsync(req);
        return (res.StatusCode, await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Start_PreferredFree_Else_FallsBack()
    {
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port;
        using var proxy = new CdpProxy(_backend);
        // The preferred port is taken, so the proxy takes another nonzero one. Once the port is
        // freed, it is used.
        proxy.Start(port);
        Assert.NotEqual(port, proxy.Port);
        Assert.NotEqual(0, proxy.Port);
        taken.Stop();
        using var second = new CdpProxy(_backend);
        second.Start(port);
        Assert.Equal(port, second.Port);
    }

    [Fact]
    public async Task Discovery_Version_List_New_Close()
    {
        var host = "127.0.0.1:" + _proxy.Port;
        var (status, version) = await Get("/json/version");
        Assert.Equal(HttpStatusCode.OK, status);
        // The proxy rewrites the debugger URL to its own host and port.
        Assert.Equal($$"""{"Browser":"Edge","webSocketDebuggerUrl":"ws://{{host}}/devtools/browser/b1"}""", version);

        foreach (var path in new[] { "/json", "/json/list/" })
        {
            // /json and a trailing slash both list. HID is hidden and P1 points back at the proxy.
            var list = JsonNode.Parse((await Get(path)).Item2)!.AsArray();
            Assert.Equal(["P1"], list.Select(x => (string)x!["id"]!));
            Assert.Equal($"ws://{host}/devtools/page/P1", (string)list[0]!["webSocketDebuggerUrl"]!);
        }

        // A tab opens only by PUT; a web page's plain GET, or its preflight, opens nothing.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Get("/json/new?https://evil.example")).Item1);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Get("/json/new", null, HttpMethod.Options)).Item1);
        // The text after ? is unescaped into the page URL.
        var created = JsonNode.Parse((await Get("/json/new?" + Uri.EscapeDataString("https://x.com/a?b=1"), null, HttpMethod.Put)).Item2)!;
        Assert.Equal(("T1", "https://x.com/a?b=1", $"ws://{host}/devtools/page/T1"),
            ((string)created["id"]!, (string)created["url"]!, (string)created["webSocketDebuggerUrl"]!));
        Assert.Equal("about:blank", (string)JsonNode.Parse((await Get("/json/new", null, HttpMethod.Put)).Item2)!["url"]!);

        // T1 is the backend's own and closes locally without reaching the browser. P9 is not, so
        // it is forwarded and the browser's answer returned.
        Assert.Equal((HttpStatusCode.OK, "Target is closing"), await Get("/json/close/T1"));
        Assert.Equal((HttpStatusCode.OK, "Target is closing (navegador)"), await Get("/json/close/P9"));
        Assert.Equal(["new https://x.com/a?b=1", "new about:blank", "close T1", "close P9"], _backend.Calls);
        Assert.DoesNotContain("/json/close/T1", _browser.Paths);
        Assert.Contains("/json/close/P9", _browser.Paths);
    }

    [Fact]
    public async Task Refusals_Host_Path_Origin_Hidden_BackendFailure()
    {
        // Host must name the loopback. Its port is not compared.
        Assert.Equal(HttpStatusCode.BadRequest, (await Get("/json/version", "evil.example:80")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await Get("/json/version", "localhost:1")).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/nada")).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/")).Item1);

        // A socket carrying an Origin header is refused, as is one for the hidden target. Neither
        // request reaches the browser.
        using var withOrigin = new ClientWebSocket();
        withOrigin.Options.SetRequestHeader("Origin", "http://pagina.example");
        await Assert.ThrowsAnyAsync<WebSocketException>(() => withOrigin.ConnectAsync(new Uri($"ws://127.0.0.1:{_proxy.Port}/devtools/browser/b1"), default));
        using var hidden = new ClientWebSocket();
        await Assert.ThrowsAnyAsync<WebSocketException>(() => hidden.ConnectAsync(new Uri($"ws://127.0.0.1:{_proxy.Port}/devtools/page/HID"), default));
        Assert.DoesNotContain(_browser.Paths, p => p.StartsWith("/devtools/"));

        var failures = new List<string>();
        _proxy.Failed += (where, _) => failures.Add(where);
        _backend.Fail = true;
        // A backend start failure returns 500 with its message and raises Failed with "navegador".
        Assert.Equal((HttpStatusCode.InternalServerError, "Estaleiro: o navegador não abriu: sem navegador"), await Get("/json/version"));
        Assert.Equal(["navegador"], failures);
    }

    [Fact]
    public async Task BrowserSocket_TakeoverCloseAndFilter()
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_proxy.Port}/devtools/browser/b1"), default);

        // createTarget with no context, or in the default one: opened by the backend, answered here.
        await Send(ws, """{"id":1,"method":"Target.createTarget","params":{"url":"https://a.example"}}""");
        Assert.Equal("""{"id":1,"result":{"targetId":"T1"}}""", await Receive(ws));
        Assert.Equal("""{"method":"Target.targetCreated","params":{"targetInfo":{"targetId":"T1","type":"page","title":"","url":"https://a.example","attached":false,"canAccessOpener":false,"browserContextId":"CTX"}}}""",
            await Receive(ws));
        await Send(ws, """{"id":2,"method":"Target.createTarget","params":{"url":"https://b.example","browserContextId":"CTX"}}""");
        Assert.Equal("""{"id":2,"result":{"targetId":"T2"}}""", await Receive(ws));
        Assert.Equal("""{"method":"Target.targetCreated","params":{"targetInfo":{"targetId":"T2","type":"page","title":"","url":"https://b.example","attached":false,"canAccessOpener":false,"browserContextId":"CTX"}}}""",
            await Receive(ws));
        // Another context is forwarded unchanged.
        await Send(ws, """{"id":3,"method":"Target.createTarget","params":{"url":"u","browserContextId":"OUTRO"}}""");
        Assert.Equal("""{"id":3,"result":{"de":"navegador"}}""", await Receive(ws));
        // Browser.close on the browser socket is answered empty and never forwarded. With a
        // sessionId it is forwarded.
        await Send(ws, """{"id":4,"method":"Browser.close"}""");
        Assert.Equal("""{"id":4,"result":{}}""", await Receive(ws));
        await Send(ws, """{"id":5,"method":"Target.closeTarget","params":{"targetId":"T1"}}""");
        Assert.Equal("""{"id":5,"result":{"success":true}}""", await Receive(ws));
        await Send(ws, """{"id":6,"method":"Target.closeTarget","params":{"targetId":"P9"}}""");
        Assert.Equal("""{"id":6,"result":{"de":"navegador"}}""", await Receive(ws));
        await Send(ws, """{"id":7,"method":"Target.getTargets"}""");
        // The browser's target list comes back without the hidden HID.
        Assert.Equal("""{"id":7,"result":{"targetInfos":[{"targetId":"P1"}]}}""", await Receive(ws));
        await Send(ws, """{"id":8,"sessionId":"S","method":"Browser.close"}""");
        Assert.Equal("""{"id":8,"result":{"de":"navegador"}}""", await Receive(ws));

        // Only these ids reached the browser. All the others were handled by the proxy.
        Assert.Equal([3, 6, 7, 8], _browser.Messages.Select(m => (int)JsonNode.Parse(m)!["id"]!));
        Assert.Equal(["new https://a.example", "new https://b.example", "close T1", "close P9"], _backend.Calls);
    }

    [Fact]
    public void BrowserPlugin_Prepare()
    {
        using var t = new Scratch();
        t.Put("alvo/velho.txt", "x");
        // Without a template, Prepare returns null and leaves the target untouched.
        Assert.Null(BrowserPlugin.Prepare(t.Sub("sem-plugin"), t.P("alvo"), "http://e"));
        Assert.True(File.Exists(t.P("alvo/velho.txt")));

        t.Put("tpl/.claude-plugin/plugin.json", """{"url":"{{NAVEGADOR}}","d":"{{DADOS}}"}""");
        // Tokens are replaced in .json and .md files even with an upper-case extension, but not in
        // the .sh script.
        t.Put("tpl/skills/s/SKILL.MD", "Use {{NAVEGADOR}}.");
        t.Put("tpl/bin/run.sh", "{{NAVEGADOR}}");
        var tokens = new Dictionary<string, string> { [BrowserPlugin.Token] = "http://127.0.0.1:9", [BrowserPlugin.DataToken] = "/dados" };
        Assert.Equal(t.P("alvo"), BrowserPlugin.Prepare(t.P("tpl"), t.P("alvo"), tokens));
        Assert.Equal("""{"url":"http://127.0.0.1:9","d":"/dados"}""", File.ReadAllText(t.P("alvo/.claude-plugin/plugin.json")));
        Assert.Equal("Use http://127.0.0.1:9.", File.ReadAllText(t.P("alvo/skills/s/SKILL.MD")));
        Assert.Equal("{{NAVEGADOR}}", File.ReadAllText(t.P("alvo/bin/run.sh")));
        Assert.False(File.Exists(t.P("alvo/velho.txt")));     // rebuilt, not patched
    }

    [Fact]
    public void BrowserUrl_And_DevBrowser()
    {
        // Blank gives null. Hosts get https, except localhost names, which get http. A bare root
        // gains a slash, and plain words become a search.
        Assert.Equal([null, "about:blank", "https://x.com/", "http://localhost:3000/a", "https://exemplo.com.br/p?q=1", "http://app.localhost/",
                      "https://www.google.com/search?q=como%20fazer", "https://www.google.com/search?q=palavra"],
            new[] { "  ", "about:blank", "https://x.com", "localhost:3000/a", "exemplo.com.br/p?q=1", "app.localhost", "como fazer", "palavra" }.Select(BrowserUrl.Normalize));

        using var t = new Scratch();
        var a = t.Sub("a");
        var b = t.Sub("b");
        var npm = t.Put("appdata/npm/dev-browser.cmd");
        // PATH entries are tried in order with quotes stripped, and npm under appdata is the
        // fallback. In one folder .exe beats .cmd, but an earlier folder wins.
        Assert.Equal(npm, DevBrowser.Locate($"{a};\"{b}\"", t.P("appdata")));
        var cmd = t.Put("b/dev-browser.cmd");
        var exe = t.Put("b/dev-browser.exe");
        Assert.Equal(exe, DevBrowser.Locate($"{a};\"{b}\"", t.P("appdata")));
        t.Put("a/dev-browser.cmd");
        Assert.Equal(t.P("a/dev-browser.cmd"), DevBrowser.Locate($"{a};{b}", t.P("appdata")));
        Assert.Null(DevBrowser.Locate("", t.P("nada")));

        Assert.Equal((exe, "status"), DevBrowser.StatusCommand(exe));
        // A .cmd runs through cmd.exe. /s with outer quotes keeps the quoted path intact.
        Assert.Equal(("cmd.exe", $"/d /s /c \"\"{cmd}\" status\""), DevBrowser.StatusCommand(cmd));
    }
}
