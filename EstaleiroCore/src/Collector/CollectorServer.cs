using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Estaleiro.Core.Sessions;

namespace Estaleiro.Core.Collector;

/// O servidor local (HTTP em 127.0.0.1) que recebe os hooks e o statusLine de cada sessão
/// (CollectorSettings) e serve as ferramentas MCP do Estaleiro ao plugin. Cada pedido traz a
/// chave do servidor e a aba de quem pediu.
public sealed class CollectorServer : IDisposable
{
	private const int MaxHeader = 16 * 1024;
	// PostToolUse carries the whole tool_response.
	private const long MaxBody = 64L * 1024 * 1024;

	private readonly Func<Guid, string?, JsonElement, Task<string?>> _statusLine;
	private readonly CancellationTokenSource _stop = new();
	private TcpListener? _listener;

	/// <summary>statusLine renders the line for (tab, claude PID, status JSON).</summary>
	public CollectorServer(Func<Guid, string?, JsonElement, Task<string?>> statusLine)
	{
		_statusLine = statusLine;
	}

	/// Um hook chegou: (aba, evento). Vem numa thread do servidor.
	public event Action<Guid, HookEvent>? Hook;

	/// O servidor MCP: (corpo JSON-RPC, aba ou null, pedido abortado) → resposta, ou null numa notificação.
	public Func<string, Guid?, CancellationToken, Task<string?>>? Mcp { get; set; }

	/// A resposta a um hook (o stdout do hook), ou null para nada.
	public Func<Guid, HookEvent, string?>? HookReply { get; set; }

	/// Segura o PreToolUse de AskUserQuestion até a resposta; null deixa a pergunta para o Claude.
	public Func<Guid, JsonElement, CancellationToken, Task<string?>>? Question { get; set; }

	/// A porta em uso; 0 antes de Start.
	public int Port { get; private set; }

	/// <summary>32 random bytes as hex: only [0-9A-F], so it sits raw in JSON and in a header.</summary>
	public string Key { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

	/// Escuta na porta preferida, ou numa livre se ela estiver tomada.
	public void Start(int preferredPort)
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
		_ = AcceptLoop(_listener);
	}

	// Exclusive, so a second Estaleiro cannot bind the same port and take half the hooks.
	private static TcpListener Listen(int port)
	{
		var listener = new TcpListener(IPAddress.Loopback, port) { Server = { ExclusiveAddressUse = true } };
		listener.Start();
		return listener;
	}

	private async Task AcceptLoop(TcpListener listener)
	{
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
			_ = Task.Run(() => Serve(client));
		}
	}

	private async Task Serve(TcpClient client)
	{
		using var _ = client;
		// Dispose closes every connection, which also ends the pending reads below.
		using var reg = _stop.Token.Register(client.Close);
		try
		{
			client.NoDelay = true;
			var conn = new Connection(client.GetStream());
			// Keep-alive: the MCP client reuses its connection; curl makes one request per connection.
			while (await ServeOne(conn)) { }
		}
		catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
		{
			// The client left; there is no one to answer.
		}
	}

	// One request and its reply; false when the connection is to close.
	private async Task<bool> ServeOne(Connection conn)
	{
		var head = await conn.ReadHead();
		if (head is null)
			return false;
		var lines = head.Split("\r\n");
		var parts = lines[0].Split(' ');
		if (parts.Length < 3)
		{
			await conn.Respond(400, null, [], close: true);
			return false;
		}
		var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var line in lines.Skip(1))
		{
			var colon = line.IndexOf(':');
			if (colon > 0)
				headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
		}
		var method = parts[0];
		var close = parts[2] == "HTTP/1.0"
			|| (headers.TryGetValue("Connection", out var c) && c.Contains("close", StringComparison.OrdinalIgnoreCase));

		// The body is read before any answer, so the connection stays in step for the next request.
		long length = 0;
		if (headers.TryGetValue("Content-Length", out var cl))
		{
			if (!long.TryParse(cl, out length) || length < 0)
			{
				await conn.Respond(400, null, [], close: true);
				return false;
			}
		}
		else if (method == "POST")
		{
			await conn.Respond(411, null, [], close: true);
			return false;
		}
		if (length > MaxBody)
		{
			await conn.Respond(413, null, [], close: true);
			return false;
		}
		// curl sends Expect for large bodies and otherwise waits about a second before sending.
		if (length > 0 && headers.TryGetValue("Expect", out var expect)
			&& expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
			await conn.Write("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray());
		var body = await conn.ReadBody((int)length);

		var target = parts[1];
		var q = target.IndexOf('?');
		var path = q < 0 ? target : target[..q];
		var query = Query(q < 0 ? "" : target[(q + 1)..]);

		int status;
		string? type = null;
		string? text = null;
		// The token handed to the delegates that wait: cancelled when the client leaves or on Dispose.
		using var aborted = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
		_ = conn.Watch().ContinueWith(t =>
		{
			if (t.IsFaulted || t.IsCanceled || t.Result == 0)
				try { aborted.Cancel(); } catch (ObjectDisposedException) { }
		}, TaskScheduler.Default);
		try
		{
			(status, type, text) = await Handle(method, path, query, headers, body, aborted.Token);
		}
		catch (Exception e) when (e is not OutOfMemoryException)
		{
			status = 500;
		}
		await conn.Respond(status, type, text is null ? [] : Encoding.UTF8.GetBytes(text), close);
		return !close;
	}

	private async Task<(int Status, string? Type, string? Body)> Handle(string method, string path,
		Dictionary<string, string> query, Dictionary<string, string> headers, byte[] body, CancellationToken aborted)
	{
		var hook = path.StartsWith("/hook/", StringComparison.Ordinal) && path.Length > "/hook/".Length;
		if (!hook && path is not "/statusline" and not "/mcp")
			return (404, null, null);
		if (!headers.TryGetValue("Authorization", out var auth) || auth != "Bearer " + Key)
			return (401, null, null);
		if (method != "POST")
			return (path == "/mcp" && method is "GET" or "DELETE" ? 405 : 404, null, null);

		Guid? tab = query.TryGetValue("tab", out var t) && Guid.TryParse(t, out var g) ? g : null;
		if (path == "/mcp")
		{
			if (Mcp is not { } mcp)
				return (404, null, null);
			// Any body goes to the handler, which answers bad JSON itself (-32700).
			var reply = await mcp(Encoding.UTF8.GetString(body), tab, aborted);
			return reply is null ? (202, null, null) : (200, "application/json", reply);
		}

		if (tab is not { } id)
			return (400, null, null);
		JsonDocument doc;
		try
		{
			doc = JsonDocument.Parse(body);
		}
		catch (JsonException)
		{
			return (400, null, null);
		}
		// The document stays alive until the delegate's task completes: AskInChat reads it after awaiting.
		using (doc)
		{
			if (!hook)
			{
				var pid = query.TryGetValue("pid", out var p) && p.Length > 0 ? p : null;
				return (200, "text/plain; charset=utf-8", await _statusLine(id, pid, doc.RootElement));
			}
			if (HookEvent.Parse(Uri.UnescapeDataString(path["/hook/".Length..]), doc.RootElement) is not { } ev)
				return (400, null, null);
			// Raised first: the session shows its AskUserQuestion state before the question appears.
			Hook?.Invoke(id, ev);
			var answer = ev.Name == "PreToolUse" && ev.Tool == "AskUserQuestion" && Question is { } question
				? await question(id, doc.RootElement, aborted)
				: HookReply?.Invoke(id, ev);
			return (200, "application/json", answer);
		}
	}

	private static Dictionary<string, string> Query(string query)
	{
		var result = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			var eq = pair.IndexOf('=');
			var name = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
			result[name] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
		}
		return result;
	}

	/// Para de escutar, cancela os pedidos em espera e fecha as conexões.
	public void Dispose()
	{
		if (_stop.IsCancellationRequested)
			return;
		_stop.Cancel();
		_listener?.Stop();
	}

	// One client connection: a read buffer, and at most one read pending on the socket. While a
	// delegate runs, that read tells whether the client left (0 bytes or an error); if instead it
	// brings the next request, the bytes stay in the buffer.
	private sealed class Connection(NetworkStream stream)
	{
		private readonly byte[] _buf = new byte[MaxHeader];
		private int _pos, _len;
		private Task<int>? _pending;

		private async Task<int> Fill()
		{
			if (_pending is null)
			{
				if (_pos > 0)
				{
					Array.Copy(_buf, _pos, _buf, 0, _len - _pos);
					_len -= _pos;
					_pos = 0;
				}
				if (_len == _buf.Length)
					return 0;
				_pending = stream.ReadAsync(_buf, _len, _buf.Length - _len);
			}
			var n = await _pending;
			_pending = null;
			_len += n;
			return n;
		}

		/// The read that watches for the client leaving; it is the first read of the next request.
		public Task<int> Watch()
		{
			if (_pending is null && _pos == _len)
			{
				_pos = _len = 0;
				_pending = stream.ReadAsync(_buf, 0, _buf.Length);
			}
			return _pending ?? Task.FromResult(1);
		}

		/// The request line and headers without the blank line; null when the client closed or the
		/// head is over 16 KiB.
		public async Task<string?> ReadHead()
		{
			while (true)
			{
				var end = _buf.AsSpan(_pos, _len - _pos).IndexOf("\r\n\r\n"u8);
				if (end >= 0)
				{
					var head = Encoding.ASCII.GetString(_buf, _pos, end);
					_pos += end + 4;
					return head;
				}
				if (await Fill() == 0)
					return null;
			}
		}

		public async Task<byte[]> ReadBody(int length)
		{
			var body = new byte[length];
			var have = Math.Min(length, _len - _pos);
			Array.Copy(_buf, _pos, body, 0, have);
			_pos += have;
			if (have < length)
				await stream.ReadExactlyAsync(body.AsMemory(have));
			return body;
		}

		public Task Write(byte[] bytes) => stream.WriteAsync(bytes).AsTask();

		public async Task Respond(int status, string? type, byte[] body, bool close)
		{
			var reason = status switch
			{
				200 => "OK", 202 => "Accepted", 400 => "Bad Request", 401 => "Unauthorized", 404 => "Not Found",
				405 => "Method Not Allowed", 411 => "Length Required", 413 => "Content Too Large", _ => "Internal Server Error",
			};
			var head = $"HTTP/1.1 {status} {reason}\r\n"
				+ (type is null ? "" : $"Content-Type: {type}\r\n")
				+ $"Content-Length: {body.Length}\r\n"
				+ (close ? "Connection: close\r\n" : "")
				+ "\r\n";
			await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
			if (body.Length > 0)
				await stream.WriteAsync(body);
		}
	}
}
