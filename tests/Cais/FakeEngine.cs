using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tests.Cais;

/// A small fake Docker engine: an HTTP/1.1 server on a named pipe (a Unix socket on Linux) that records
/// each request line and answers with the status and body <see cref="Reply"/> gives, after <see cref="Delay"/>.
sealed class FakeEngine : IDisposable
{
    public readonly ConcurrentQueue<string> Requests = new();
    public TimeSpan Delay = TimeSpan.Zero;
    readonly Func<string, (int Status, string Body)> Reply;
    readonly CancellationTokenSource _stop = new();
    readonly Task _listening;

    public FakeEngine(string pipe, Func<string, (int, string)> reply)
    {
        Reply = reply;
        _listening = Task.Run(() => Listen(pipe));
    }

    async Task Listen(string pipe)
    {
        while (!_stop.IsCancellationRequested)
        {
            var s = new NamedPipeServerStream(pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await s.WaitForConnectionAsync(_stop.Token); }
            catch (OperationCanceledException) { await s.DisposeAsync(); return; }
            _ = Serve(s);
        }
    }

    async Task Serve(NamedPipeServerStream s)
    {
        await using (s)
        {
            // Request line, then headers up to the blank line; the requests Docker.cs sends carry no body.
            var reader = new StreamReader(s, Encoding.ASCII);
            var line = await reader.ReadLineAsync() ?? "";
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            Requests.Enqueue(line);
            await Task.Delay(Delay);
            var (status, body) = Reply(line);
            var bytes = Encoding.UTF8.GetBytes(body);
            var head = $"HTTP/1.1 {status} Fake\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await s.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(bytes).ToArray());
            await s.FlushAsync();
        }
    }

    /// Returns once the waiting pipe instance is closed, so the next test finds the pipe as it left it.
    public void Dispose() { _stop.Cancel(); _listening.Wait(); }
}

/// A loopback TCP port that answers any request with an HTTP status line, as a web container would.
sealed class FakeWeb : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public FakeWeb()
    {
        _listener.Start();
        _ = Accept();
    }

    async Task Accept()
    {
        try { for (; ; ) _ = Answer(await _listener.AcceptTcpClientAsync()); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    static async Task Answer(TcpClient c)
    {
        using (c)
        {
            var s = c.GetStream();
            var seen = "";
            var buf = new byte[1024];
            for (int n; !seen.Contains("\r\n\r\n") && (n = await s.ReadAsync(buf)) > 0;) seen += Encoding.ASCII.GetString(buf, 0, n);
            await s.WriteAsync("HTTP/1.0 200 OK\r\n\r\n"u8.ToArray());
        }
    }

    public void Dispose() => _listener.Stop();
}
