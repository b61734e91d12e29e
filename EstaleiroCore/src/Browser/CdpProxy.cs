/*
 * Runs a small HTTP and WebSocket server on loopback that answers browser DevTools discovery
 * requests and debugger connections by forwarding them to the browser an IBrowserBackend starts.
 * Start binds a listener and runs an accept loop. Each connection reads one request head and
 * rejects a Host that is not local. It then either answers a /json route by querying the backend's
 * port, or upgrades to a WebSocket bridged to the same path upstream. On browser-level sockets,
 * client commands are parsed so page creation and closing can go to the backend, and a
 * HiddenTargetFilter may drop browser messages. Dispose cancels the shared token that accept
 * loops, pumps and upstream HTTP calls all observe.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Estaleiro.Core.Browser;

// A tiny local HTTP + WebSocket endpoint between dev-browser and
// Microsoft Edge: dev-browser connects to it exactly as it connects
// to a real browser, and it relays the Chrome DevTools Protocol to the
// browser the backend started.
public sealed class CdpProxy(IBrowserBackend backend) : IDisposable
{
    /// <summary>
    /// One client shared by every discovery request; the 10-second timeout limits how long a /json
    /// request waits on the browser.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// ReadHead gives up past 16 KiB of request head, and the connection is then closed without any
    /// answer.
    /// </summary>
    private const int MaxHeader = 16 * 1024;
    /// <summary>
    /// A reassembled WebSocket message over 512 MiB ends that direction's pump, and with it the
    /// whole bridge.
    /// </summary>
    private const int MaxMessage = 512 * 1024 * 1024;

    private readonly IBrowserBackend _backend = backend;

    /// <summary>
    /// Cancelled only by Dispose; every loop, bridge and upstream request in this class watches it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    private TcpListener? _listener;

    /// <summary>
    /// Stays 0 until Start runs, then holds the port actually bound, which may differ from the one
    /// asked for.
    /// </summary>
    public int Port { get; private set; }

    public string Endpoint => $"http://127.0.0.1:{Port}";

    // Reported rather than swallowed: a channel that dies in silence
    // looks exactly like Edge never opening.
    public event Action<string, Exception>? Failed;

    /// <summary>
    /// When the preferred port cannot be bound, port 0 lets the OS pick a free one; Port is then
    /// read back from the bound endpoint.
    /// </summary>
    public void Start(int preferredPort = 9229)
    {
        try
        {
            _listener = Listen(preferredPort);
        }
        catch (SocketException)
        {
            _listener = Listen(0);
        }
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Not awaited; AcceptLoop catches the exceptions that end it, so it finishes quietly on
        // Dispose.
        _ = AcceptLoop(_listener);
    }

    // SO_EXCLUSIVEADDRUSE, not the SO_REUSEADDR that .NET turns on by
    // default for a listener: without it, a second Estaleiro could bind
    // this very port and both would go on relaying to the one browser
    // they believe is theirs.
    private static TcpListener Listen(int port)
    {
        // Bound to loopback only, so other machines cannot connect.
        var listener = new TcpListener(IPAddress.Loopback, port) { Server = { ExclusiveAddressUse = true } };
        listener.Start();
        return listener;
    }

    // The listener is captured, not read from the field.
    private async Task AcceptLoop(TcpListener listener)
    {
        // Ends on cancellation, or when Stop disposes the listener and the pending accept throws.
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                break;
            }
            // Each connection is served on the thread pool; Serve catches its own exceptions.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        // Disposes the connection whenever Serve returns, including after a bridged WebSocket has
        // closed.
        using var _ = client;
        try
        {
            client.NoDelay = true;
            var stream = client.GetStream();

            // Null means the peer closed before the blank line, or the head exceeded MaxHeader;
            // nothing is sent back.
            var head = await ReadHead(stream);
            if (head is null)
            {
                return;
            }

            var lines = head.Split("\r\n");
            // A request line such as "GET /json/version HTTP/1.1" splits into method, target and
            // version; with fewer than two parts there is no target.
            var parts = lines[0].Split(' ');
            if (parts.Length < 2)
            {
                await Respond(stream, 400, "");
                return;
            }

            // Header names match case-insensitively; a repeated header keeps its last value, and
            // lines with no colon, or one in first position, are skipped.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                }
            }

            var target = parts[1];
            var q = target.IndexOf('?');
            // "/json/new?https%3A%2F%2Fexample.com" gives path "/json/new" and query
            // "https%3A%2F%2Fexample.com"; trimming the slash makes "/json/" the same as "/json".
            var path = (q < 0 ? target : target[..q]).TrimEnd('/');
            var query = q < 0 ? "" : target[(q + 1)..];
            // A missing or empty Host falls back to this proxy's own address; the chosen value is
            // what Handle writes into webSocketDebuggerUrl.
            var host = headers.TryGetValue("Host", out var h) && h.Length > 0 ? h : $"127.0.0.1:{Port}";
            // As a real browser does: only a loopback name or an IP
            // address may be named in Host.
            if (!IsLocalHost(host))
            {
                await Respond(stream, 400, "");
                return;
            }

            if (headers.TryGetValue("Upgrade", out var up) && up.Equals("websocket", StringComparison.OrdinalIgnoreCase))
            {
                // Web pages always send an Origin; the automation client does not.
                if (!path.StartsWith("/devtools/", StringComparison.Ordinal)
                    || headers.ContainsKey("Origin")
                    || !headers.TryGetValue("Sec-WebSocket-Key", out var key))
                {
                    await Respond(stream, 404, "");
                    return;
                }
                // Bridge writes its own 101 or 404, so nothing more is answered here.
                await Bridge(stream, path, key);
                return;
            }

            // As a real browser does: a tab opens only by PUT, which a web page cannot send to
            // another site without a preflight that is refused here, and every other route is GET.
            if (parts[0] != (path == "/json/new" ? "PUT" : "GET"))
            {
                await Respond(stream, 405, "");
                return;
            }

            int status;
            string body;
            // Backend and browser failures become a 500 carrying the message; disconnection errors
            // fall through to the outer catch instead.
            try
            {
                (status, body) = await Handle(path, query, host);
            }
            catch (Exception e) when (e is not OperationCanceledException and not IOException and not SocketException)
            {
                Failed?.Invoke("navegador", e);
                body = "Estaleiro: o navegador não abriu: " + e.Message;
                status = 500;
            }
            await Respond(stream, status, body);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // The client left. Nothing to answer, so say nothing.
        }
        catch (Exception e)
        {
            Failed?.Invoke("navegador (proxy)", e);
        }
    }

    private async Task<(int Status, string Body)> Handle(string path, string query, string host)
    {
        switch (path)
        {
            case "/json/version":
            {
                // EnsureStartedAsync yields the port of the browser's own discovery endpoint,
                // queried directly below.
                var port = await _backend.EnsureStartedAsync();
                var json = await Http.GetStringAsync($"http://127.0.0.1:{port}/json/version", _stop.Token);
                return (200, CdpRules.PointAtProxy(json, port, host));
            }
            case "/json" or "/json/list":
            {
                // Edge's own answer, relayed rather than assumed: the same
                // code answers for Edge, CloakBrowser, or anything
                // CDP-compatible that follows it, and reports what that
                // engine actually has open now.
                var port = await _backend.EnsureStartedAsync();
                var json = await Http.GetStringAsync($"http://127.0.0.1:{port}/json/list", _stop.Token);
                return (200, CdpRules.PointAtProxy(CdpRules.WithoutTarget(json, _backend.HiddenTargetId), port, host));
            }
            case "/json/new":
            {
                var url = query.Length > 0 ? Uri.UnescapeDataString(query) : "about:blank";
                var id = await _backend.CreatePageAsync(url);
                // Built here rather than fetched from the browser, so the title is empty and the
                // url is the one requested.
                var target = new JsonObject
                {
                    ["id"] = id,
                    ["type"] = "page",
                    ["url"] = url,
                    ["title"] = "",
                    ["webSocketDebuggerUrl"] = "ws://" + host + "/devtools/page/" + id,
                };
                return (200, target.ToJsonString());
            }
            default:
                if (path.StartsWith("/json/close/", StringComparison.Ordinal))
                {
                    // The id is taken raw from the path and only escaped when forwarded to the
                    // browser.
                    var id = path["/json/close/".Length..];
                    // The backend gets the first chance to close; false means the request goes on
                    // to the browser, whose answer is relayed unchanged.
                    if (await _backend.ClosePageAsync(id))
                    {
                        return (200, "Target is closing");
                    }
                    var port = await _backend.EnsureStartedAsync();
                    var json = await Http.GetStringAsync($"http://127.0.0.1:{port}/json/close/{Uri.EscapeDataString(id)}", _stop.Token);
                    return (200, json);
                }
                return (404, "");
        }
    }

    // Relays between dev-browser and Edge until either side goes away.
    private async Task Bridge(NetworkStream stream, string path, string key)
    {
        var port = await _backend.EnsureStartedAsync();
        // The backend's own hidden page must not be reachable.
        var hidden = _backend.HiddenTargetId;
        // Suffix match: with hidden id "ABC", "/devtools/page/ABC" gets a 404 before any
        // handshake.
        if (hidden is not null && path.EndsWith("/" + hidden, StringComparison.Ordinal))
        {
            await Respond(stream, 404, "");
            return;
        }
        using var upstream = new ClientWebSocket();
        upstream.Options.KeepAliveInterval = TimeSpan.Zero;
        // Connecting upstream before answering means a refused connection reaches Serve's last
        // catch, which reports it through Failed and closes the client without a 101.
        await upstream.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{path}"), _stop.Token);

        // Sec-WebSocket-Accept as RFC 6455 defines it: base64 of SHA-1 over the client key
        // followed by the fixed GUID.
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            "HTTP/1.1 101 Switching Protocols\r\n" +
            "Upgrade: websocket\r\n" +
            "Connection: Upgrade\r\n" +
            "Sec-WebSocket-Accept: " + accept + "\r\n\r\n"), _stop.Token);

        // From here the same stream carries WebSocket frames, with this side acting as server.
        using var client = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.Zero });
        // Cancelled when either pump ends or on Dispose, which halts the other pump and any queued
        // sends.
        using var done = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var link = new Link(client, upstream, done.Token);

        // Only browser-level sockets get command inspection and filtering; page sockets are
        // relayed verbatim in both directions.
        var browserLevel = path.StartsWith("/devtools/browser/", StringComparison.Ordinal);
        var filter = browserLevel && hidden is not null ? new HiddenTargetFilter(hidden) : null;

        async Task FromClient(string text)
        {
            // A message that fails to parse is relayed, so this protocol's
            // newer methods never depend on the parser knowing about them.
            if (!browserLevel)
            {
                await link.ToBrowser(text);
                return;
            }

            var cmd = CdpRules.Parse(text);
            if (cmd is null)
            {
                await link.ToBrowser(text);
                return;
            }
            // The filter sees every parsed client command before the decision is made.
            filter?.Saw(cmd);
            switch (CdpRules.Decide(cmd, _backend.DefaultContextId))
            {
                case CdpAction.CreatePage:
                    // Not awaited, so the client pump keeps reading; the reply may therefore reach
                    // the client after replies to later commands.
                    _ = CreatePage(link, cmd);
                    break;
                case CdpAction.ClosePage:
                    _ = ClosePage(link, cmd, text);
                    break;
                case CdpAction.IgnoreClose:
                    // Answered with an empty result here, so the command never reaches the
                    // browser.
                    await link.ToClient(CdpRules.Result(cmd.Id, cmd.SessionId, new JsonObject()));
                    break;
                default:
                    await link.ToBrowser(text);
                    break;
            }
        }

        async Task FromBrowser(string text)
        {
            // A null from the filter drops the message.
            var relay = filter is null ? text : filter.FromBrowser(text);
            if (relay is not null)
            {
                await link.ToClient(relay);
            }
        }

        var fromClient = Pump(client, FromClient, done.Token);
        var fromBrowser = Pump(upstream, FromBrowser, done.Token);
        // Whichever direction ends first tears down both.
        await Task.WhenAny(fromClient, fromBrowser);
        done.Cancel();
        await CloseQuietly(client);
        await CloseQuietly(upstream);
    }

    /// <summary>
    /// The command's result is sent before the targetCreated event, each through the serialised
    /// client link.
    /// </summary>
    private async Task CreatePage(Link link, CdpCommand cmd)
    {
        try
        {
            var url = cmd.Text("url") ?? "about:blank";
            var targetId = await _backend.CreatePageAsync(url);
            await link.ToClient(CdpRules.Result(cmd.Id, cmd.SessionId, new JsonObject { ["targetId"] = targetId }));
            await link.ToClient(CdpRules.TargetCreated(targetId, url, _backend.DefaultContextId));
        }
        catch (Exception e)
        {
            // A failure becomes an error reply to the same command id; if the client has already
            // gone, it is dropped.
            await Quietly(() => link.ToClient(CdpRules.Error(cmd.Id, cmd.SessionId, "Estaleiro: não consegui abrir a aba: " + e.Message)));
        }
    }

    private async Task ClosePage(Link link, CdpCommand cmd, string original)
    {
        try
        {
            // False means the backend does not own this target, so the untouched original command
            // goes to the browser, which answers it.
            if (!await _backend.ClosePageAsync(cmd.Text("targetId")!))
            {
                await link.ToBrowser(original);
            }
            else
            {
                await link.ToClient(CdpRules.Result(cmd.Id, cmd.SessionId, new JsonObject { ["success"] = true }));
            }
        }
        catch (Exception e)
        {
            await Quietly(() => link.ToClient(CdpRules.Error(cmd.Id, cmd.SessionId, e.Message)));
        }
    }

    // Serialised sends: WebSockets allow one outstanding send per link,
    // and the two directions race each other for it.
    private sealed class Link(WebSocket client, WebSocket browser, CancellationToken token)
    {
        /// <summary>
        /// One gate per direction, so a slow send to the browser never holds up sends to the
        /// client.
        /// </summary>
        private readonly SemaphoreSlim _toClient = new(1, 1);
        private readonly SemaphoreSlim _toBrowser = new(1, 1);

        public Task ToClient(string text) => Send(client, _toClient, text);

        public Task ToBrowser(string text) => Send(browser, _toBrowser, text);

        private async Task Send(WebSocket ws, SemaphoreSlim gate, string text)
        {
            // Once the bridge's token is cancelled, waiting here throws instead of sending.
            await gate.WaitAsync(token);
            try
            {
                // Each string goes out as a single, complete text message.
                await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, token);
            }
            finally
            {
                gate.Release();
            }
        }
    }

    // A send to a link that has already gone away is dropped.
    private static async Task Quietly(Func<Task> send)
    {
        try
        {
            await send();
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException or IOException)
        {
        }
    }

    private static async Task Pump(WebSocket from, Func<string, Task> onMessage, CancellationToken token)
    {
        // Fragments arrive in 64 KiB reads and build up in message until EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Cleared and reused for every message rather than reallocated.
                message.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await from.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    // A close frame ends this pump without delivering any partial message.
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (message.Length > MaxMessage)
                    {
                        return;
                    }
                }
                while (!r.EndOfMessage);
                // GetBuffer avoids a copy; the length bounds the valid bytes, because the buffer
                // may be larger.
                await onMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
    }

    private static async Task CloseQuietly(WebSocket ws)
    {
        try
        {
            // A close frame can only be sent in these two states; the 2-second limit keeps
            // teardown from hanging.
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token);
            }
        }
        catch
        {
        }
    }

    private static bool IsLocalHost(string host)
    {
        return Uri.TryCreate("http://" + host + "/", UriKind.Absolute, out var uri)
            && (uri.IsLoopback || uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6);
    }

    private static async Task<string?> ReadHead(NetworkStream stream)
    {
        var buffer = new List<byte>(1024);
        var one = new byte[1];
        // Reads one byte at a time so nothing past the blank line is taken from the stream.
        while (buffer.Count < MaxHeader)
        {
            if (await stream.ReadAsync(one) == 0)
            {
                return null;
            }
            buffer.Add(one[0]);
            var n = buffer.Count;
            if (n >= 4 && buffer[n - 4] == '\r' && buffer[n - 3] == '\n' && buffer[n - 2] == '\r' && buffer[n - 1] == '\n')
            {
                // Returns the head without its closing CRLFCRLF, decoded as ASCII.
                return Encoding.ASCII.GetString(buffer.ToArray(), 0, n - 4);
            }
        }
        return null;
    }

    private static async Task Respond(NetworkStream stream, int status, string text)
    {
        var body = Encoding.UTF8.GetBytes(text);
        // Reason phrases cover the statuses this class sends; any other status is labelled
        // Internal Server Error.
        var head =
            $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 404 ? "Not Found" : status == 405 ? "Method Not Allowed" : "Internal Server Error")}\r\n" +
            $"Content-Type: {(text.StartsWith('{') || text.StartsWith('[') ? "application/json; charset=UTF-8" : "text/plain; charset=utf-8")}\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (body.Length > 0)
        {
            await stream.WriteAsync(body);
        }
    }

    public void Dispose()
    {
        // Cancelling first lets loops see the stop; stopping the listener then makes the pending
        // accept throw.
        _stop.Cancel();
        _listener?.Stop();
    }
}
