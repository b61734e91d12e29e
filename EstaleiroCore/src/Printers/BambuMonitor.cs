using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Estaleiro.Core.Printers;

/// <summary>
/// Keeps a connection to each printer and its latest state in memory. Each
/// printer has a single listener, shared by whoever reads its state (the
/// screen, the WhatsApp watcher), rather than one connection each.
///
/// Every printer is its own loop, so one that is off or unreachable never
/// holds another up. While a connection keeps failing it tries again more
/// and more rarely, up to once a minute.
/// </summary>
public sealed class BambuMonitor : IDisposable
{
    public const int Port = 8883;
    private readonly ConcurrentDictionary<Guid, PrinterState> _states = new();
    private readonly Dictionary<Guid, (CancellationTokenSource Stop, string Key)> _running = [];
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<Guid, Impressora> _configs = new();

    /// <summary>Something the printers said (a print finished, failed...).</summary>
    public event Action<Impressora, PrintEvent>? Event;

    /// <summary>A printer's state changed.</summary>
    public event Action? Changed;

    public event Action<string, Exception>? Failed;

    public PrinterState StateOf(Guid id)
        => _states.GetValueOrDefault(id, PrinterState.Inicial);

    /// <summary>React to the printers that have been set up — new ones are
    /// added, changed ones restarted, removed ones stopped.</summary>
    public void Configure(IEnumerable<Impressora> printers)
    {
        lock (_gate)
        {
            var byId = printers.ToDictionary(p => p.Id);

            // Stop the ones removed or edited.
            foreach (var (id, (stop, key)) in _running.ToList())
            {
                if (!byId.TryGetValue(id, out var p) || Key(p) != key)
                {
                    stop.Cancel();
                    _running.Remove(id);
                    _states.TryRemove(id, out _);
                }
            }

            foreach (var p in byId.Values)
            {
                if (_running.ContainsKey(p.Id)) { _configs[p.Id] = p; continue; }

                var stop = new CancellationTokenSource();
                _running[p.Id] = (stop, Key(p));
                _configs[p.Id] = p;
                _ = Task.Run(() => KeepAsync(p.Id, stop.Token));
            }
        }
        Changed?.Invoke();
    }

    static string Key(Impressora p) => p.Ip + "|" + p.Serial + "|" + p.CodigoCifrado;

    async Task KeepAsync(Guid id, CancellationToken ct)
    {
        // Starts short, so a printer that drops comes back quickly; doubles
        // while it stays bad.
        var wait = TimeSpan.FromSeconds(5);
        while (!ct.IsCancellationRequested)
        {
            var p = _configs[id];       // current config, even after an edit
            var watch = new PrinterWatch();
            try
            {
                // The saved code is protected to this Windows account; it does
                // not open under another one.
                var code = p.Codigo()
                    ?? throw new PrinterException("o código de acesso guardado não abre nesta conta do Windows; digite de novo");

                await RunAsync(p.Ip, p.Serial, code, ct, json =>
                {
                    var ev = watch.Apply(json);
                    _states[id] = watch.State;
                    Changed?.Invoke();
                    // It answered: keep listening, and try quickly again if it stops.
                    wait = TimeSpan.FromSeconds(5);
                    if (ev is not null && _configs.TryGetValue(id, out var current)) Event?.Invoke(current, ev);
                }, Port);
                Set(id, watch.State with { Conectada = false, Erro = "a impressora fechou a conexão" });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) when (e is PrinterException or IOException or SocketException or TimeoutException or AuthenticationException or InvalidDataException)
            {
                Set(id, watch.State with { Conectada = false, Erro = Explain(e, p.Ip) });
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Failed?.Invoke("impressora " + p.Nome, e);
                Set(id, watch.State with { Conectada = false, Erro = e.Message });
            }

            try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { break; }
            wait = TimeSpan.FromSeconds(Math.Min(60, wait.TotalSeconds * 2));   // still bad: rarer
        }
    }

    void Set(Guid id, PrinterState s) { _states[id] = s; Changed?.Invoke(); }

    public static string Explain(Exception e, string ip) => e switch
    {
        PrinterException pe => pe.Message,
        SocketException or TimeoutException => $"sem resposta em {ip}:{Port} (ligada, na mesma rede e com o IP certo?)",
        AuthenticationException => "a conexão segura com a impressora falhou",
        _ => e.Message
    };

    static async Task RunAsync(string ip, string serial, string code, CancellationToken ct, Action<string> onReport, int port = Port)
    {
        using var tcp = new TcpClient();
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connect.CancelAfter(TimeSpan.FromSeconds(10));
            try { await tcp.ConnectAsync(ip, port, connect.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException(); }
        }

        await using var ssl = new SslStream(tcp.GetStream(), false,
            (_, _, _, _) => true); // the printer's certificate does not name itself; the real key is the code
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = serial }, ct);

        var writeGate = new SemaphoreSlim(1, 1); // the keep-alive and the reading loop write from different tasks
        async Task Send(byte[] packet)
        {
            await writeGate.WaitAsync(ct);
            try { await ssl.WriteAsync(packet, ct); await ssl.FlushAsync(ct); }
            finally { writeGate.Release(); }
        }

        await Send(Mqtt.ConnectPacket("estaleiro-" + Guid.NewGuid().ToString("N")[..10], "bblp", code, 60));
        var reply = await ReadWithin(ssl, TimeSpan.FromSeconds(10), ct)
            ?? throw new PrinterException("a impressora fechou a conexão ao entrar");
        if (reply.Type != Mqtt.ConnAck) throw new PrinterException("resposta inesperada da impressora");
        var rc = Mqtt.ConnAckCode(reply);
        if (rc != 0) throw new PrinterException(rc is 4 or 5 ? "código de acesso recusado (confira na tela da impressora: Configurações → Rede)" : $"a impressora recusou a conexão (código {rc})");

        await Send(Mqtt.SubscribePacket(1, "device/" + serial + "/report"));
        await Send(Mqtt.PublishPacket("device/" + serial + "/request", """{"pushing":{"sequence_id":"0","command":"pushall"}}"""));

        // Read until cancelled, and keep the line warm ourselves.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = Task.Run(async () =>
        {
            while (!stop.Token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), stop.Token);
                await Send(Mqtt.PingPacket());
            }
        }, stop.Token);

        try
        {
            // Until the first report the patience is shorter, so a wrong serial is told quickly.
            bool gotReport = false;
            while (true)
            {
                var pkt = await ReadWithin(ssl, TimeSpan.FromSeconds(gotReport ? 90 : 20), ct);
                if (pkt is null) break;
                if (pkt.Type != Mqtt.Publish) continue;
                var (_, payload, id) = Mqtt.ParsePublish(pkt);
                if (id is ushort packetId) await Send(Mqtt.PubAckPacket(packetId));
                gotReport = true;
                onReport(payload);
            }
        }
        catch (TimeoutException) when (!ct.IsCancellationRequested)
        {
            throw new PrinterException("conectou, mas a impressora não mandou o estado (o número de série está certo?)");
        }
        finally
        {
            stop.Cancel();
        }
    }

    /// <summary>One packet, with a deadline of our own: a printer that stops
    /// talking ends in a <see cref="TimeoutException"/> rather than an endless
    /// wait.</summary>
    static async Task<Mqtt.Received?> ReadWithin(Stream s, TimeSpan limit, CancellationToken ct)
    {
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(limit);
        try { return await Mqtt.ReadAsync(s, t.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException(); }
    }

    /// <summary>
    /// Connects for a little while and reports what the printer said, so the
    /// dialogue can show that the details work before saving.
    /// </summary>
    public static async Task<(bool Ok, string Mensagem)> TestAsync(string ip, string serial, string code, CancellationToken ct = default, int port = Port)
    {
        var watch = new PrinterWatch();
        using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
        done.CancelAfter(TimeSpan.FromSeconds(30));
        var got = false;
        try
        {
            await RunAsync(ip.Trim(), serial.Trim(), code.Trim(), done.Token, json =>
            {
                watch.Apply(json);
                if (watch.State.Estado is not null) { got = true; done.Cancel(); }
            }, port);
        }
        catch (OperationCanceledException) when (got) { /* it said what it has to at once; cancelled on purpose */ }
        catch (OperationCanceledException) { return (false, "a impressora não respondeu a tempo"); }
        catch (Exception e) when (e is PrinterException or IOException or SocketException or TimeoutException or AuthenticationException or InvalidDataException)
        { return (false, Explain(e, ip.Trim())); }
        return got
            ? (true, "Conectou. " + watch.State.Resumo + ".")
            : (false, "a impressora fechou a conexão");
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var (stop, _) in _running.Values) stop.Cancel();
            _running.Clear();
        }
    }
}

/// <summary>A printer that refused or did not answer as expected.</summary>
public sealed class PrinterException : Exception
{
    public PrinterException(string message) : base(message) { }
}
