using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Estaleiro.Core.Printers;
using Estaleiro.Core.State;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Xunit;

namespace Tests.Core;

/// <summary>A TLS MQTT broker on loopback standing in for a Bambu printer: user bblp + the code, and a
/// report on <c>device/SERIAL/report</c> as soon as someone subscribes.</summary>
sealed class LoopbackPrinter : IAsyncDisposable
{
    public const string Serial = "01S00A1234", Code = "12345678";
    public const string Report = """{"print":{"gcode_state":"RUNNING","mc_percent":45,"mc_remaining_time":25,"subtask_name":"peça"}}""";
    readonly MqttServer _server;
    public readonly int Port = Scratch.FreePort();

    public LoopbackPrinter()
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + Serial, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day before to a day after now, so small clock differences don't reject the
        // handshake.
        using var self = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The PKCS#12 round trip gives a certificate that carries its own private key for the TLS
        // endpoint, so `self` and `key` can be disposed when the constructor ends.
        var pfx = X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pkcs12), null);
        var options = new MqttServerOptionsBuilder()
            .WithoutDefaultEndpoint()
            .WithEncryptedEndpoint()
            .WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback)
            .WithEncryptedEndpointPort(Port)
            .WithEncryptionCertificate(pfx)
            .Build();
        _server = new MqttServerFactory().CreateMqttServer(options);
        _server.ValidatingConnectionAsync += e =>
        {
            // Setting ReasonCode refuses the connection; leaving it alone accepts it.
            if (e.UserName != "bblp" || e.Password != Code) e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        _server.ClientSubscribedTopicAsync += e =>
        {
            // Publishing runs off the handler so the subscribe finishes first; the 100 ms delay
            // lets the client start waiting. The topic always uses Serial, so a client that
            // subscribed under another serial never gets the report.
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                await _server.InjectApplicationMessage(new InjectedMqttApplicationMessage(
                    new MqttApplicationMessageBuilder().WithTopic($"device/{Serial}/report").WithPayload(Report).Build()) { SenderClientId = "impressora" });
            });
            return Task.CompletedTask;
        };
    }

    public Task StartAsync() => _server.StartAsync();
    /// <summary>
    /// The server is stopped before it is disposed.
    /// </summary>
    public async ValueTask DisposeAsync() { await _server.StopAsync(); _server.Dispose(); }
}

public class PrintersTests
{
    [Fact]
    public async Task TestAsync_AgainstLoopbackBroker_AcceptedAndRefused()
    {
        await using var printer = new LoopbackPrinter();
        await printer.StartAsync();
        // Spaces around the host and a trailing space on the code must still connect. The text
        // comes from the report's 45% and 25 minutes.
        Assert.Equal((true, "Conectou. imprimindo 45% (faltam 25 min)."),
            await BambuMonitor.TestAsync(" 127.0.0.1 ", LoopbackPrinter.Serial, LoopbackPrinter.Code + " ", default, printer.Port));
        Assert.Equal((false, "código de acesso recusado (confira na tela da impressora: Configurações → Rede)"),
            await BambuMonitor.TestAsync("127.0.0.1", LoopbackPrinter.Serial, "errado", default, printer.Port));
    }

    [Fact]
    public async Task TestAsync_NothingListening_SemResposta()
    {
        // The message names BambuMonitor.Port, not the free port actually tried.
        Assert.Equal((false, $"sem resposta em 127.0.0.1:{BambuMonitor.Port} (ligada, na mesma rede e com o IP certo?)"),
            await BambuMonitor.TestAsync("127.0.0.1", "X", "1", default, Scratch.FreePort()));
    }

    [Fact]
    public async Task TestAsync_NoReport_SerialMessage()
    {
        // A wrong serial subscribes to a topic the printer never publishes on (20 s of patience).
        await using var printer = new LoopbackPrinter();
        await printer.StartAsync();
        Assert.Equal((false, "conectou, mas a impressora não mandou o estado (o número de série está certo?)"),
            await BambuMonitor.TestAsync("127.0.0.1", "OUTRO", LoopbackPrinter.Code, default, printer.Port));
    }

    [Fact]
    public void Mqtt_Packets()
    {
        // Remaining length 24 counts every byte after the first two: 10 for the header, then 2 + 2
        // for "id", 2 + 4 for "bblp" and 2 + 2 for "pw".
        Assert.Equal([0x10, 24, 0, 4, (byte)'M', (byte)'Q', (byte)'T', (byte)'T', 4, 0xC2, 0, 60, 0, 2, (byte)'i', (byte)'d', 0, 4, (byte)'b', (byte)'b', (byte)'l', (byte)'p', 0, 2, (byte)'p', (byte)'w'],
            Mqtt.ConnectPacket("id", "bblp", "pw", 60));
        var big = Mqtt.PublishPacket("t", new string('x', 200));   // 2 + 1 + 200 = 203 = 0xCB 0x01
        Assert.Equal([0x30, 0xCB, 0x01, 0, 1, (byte)'t'], big[..6]);
        Assert.Equal(206, big.Length);
        // Remaining length 8 is 2 for the packet id, 2 + 3 for the topic and 1 trailing byte.
        Assert.Equal([0x82, 8, 0, 5, 0, 3, (byte)'a', (byte)'/', (byte)'b', 0], Mqtt.SubscribePacket(5, "a/b"));
        Assert.Equal([0x40, 2, 1, 2], Mqtt.PubAckPacket(0x0102));
    }

    [Fact]
    public async Task Mqtt_Read_Parse()
    {
        var read = await Mqtt.ReadAsync(new MemoryStream(Mqtt.PublishPacket("device/s/report", new string('y', 200))), default);
        Assert.Equal(Mqtt.Publish, read!.Type);
        Assert.Equal(("device/s/report", new string('y', 200), (ushort?)null), Mqtt.ParsePublish(read));
        // QoS 1 carries the packet id after the topic.
        var qos1 = new Mqtt.Received(0x32, [0, 1, (byte)'t', 0x12, 0x34, (byte)'{', (byte)'}']);
        Assert.Equal(("t", "{}", (ushort?)0x1234), Mqtt.ParsePublish(qos1));
        Assert.Equal(4, Mqtt.ConnAckCode(new Mqtt.Received(0x20, [0, 4])));

        // An empty stream means the connection closed and gives null, not an exception.
        Assert.Null(await Mqtt.ReadAsync(new MemoryStream(), default));
        Assert.Null(await Mqtt.ReadAsync(new MemoryStream([0x30, 5, 0]), default));              // closed mid-body
        // Four continuation bytes exceed the longest remaining length MQTT allows, so this throws
        // instead of returning null.
        await Assert.ThrowsAsync<InvalidDataException>(() => Mqtt.ReadAsync(new MemoryStream([0x30, 0xFF, 0xFF, 0xFF, 0xFF, 1]), default));
        // 0x80 0x01 encodes a length of 128, which is over maxBody 100.
        await Assert.ThrowsAsync<InvalidDataException>(() => Mqtt.ReadAsync(new MemoryStream([0x30, 0x80, 0x01]), default, maxBody: 100));
    }

    [Fact]
    public void Watch_Apply_MergeAndEvents()
    {
        var w = new PrinterWatch();
        // Starting on RUNNING is not an event, because there was no earlier state to change from.
        Assert.Null(w.Apply("""{"print":{"gcode_state":"RUNNING","mc_percent":10,"mc_remaining_time":90,"subtask_name":"caixa"}}"""));
        Assert.Equal(new PrinterState(true, null, "RUNNING", 10, 90, "caixa"), w.State);
        // A partial report merges into the state and keeps the fields it leaves out.
        Assert.Null(w.Apply("""{"print":{"mc_percent":50}}"""));
        Assert.Equal(new PrinterState(true, null, "RUNNING", 50, 90, "caixa"), w.State);
        // Bad JSON, a non-object, a missing "print" and a non-object "print" are ignored, and the
        // state is kept.
        foreach (var bad in new[] { "{ruim", "[]", """{"info":{}}""", """{"print":1}""" })
            Assert.Null(w.Apply(bad));
        Assert.Equal(50, w.State.Percentual);
        // A change from RUNNING to FINISH reports the name of the current job.
        Assert.Equal(new PrintEvent(PrintOutcome.Terminou, "caixa"), w.Apply("""{"print":{"gcode_state":"FINISH","mc_percent":100}}"""));
        Assert.Null(w.Apply("""{"print":{"gcode_state":"FINISH"}}"""));        // no second notice
        // A new subtask_name replaces the old one, so the failure reports "tampa".
        Assert.Null(w.Apply("""{"print":{"gcode_state":"RUNNING","subtask_name":"tampa"}}"""));
        Assert.Equal(new PrintEvent(PrintOutcome.Falhou, "tampa"), w.Apply("""{"print":{"gcode_state":"FAILED"}}"""));

        // A fresh watch (a reconnect) that first sees FINISH tells nothing.
        var fresh = new PrinterWatch();
        Assert.Null(fresh.Apply("""{"print":{"gcode_state":"FINISH"}}"""));
        Assert.Equal("terminou", fresh.State.Resumo);
        Assert.Null(new PrinterWatch().Apply("{ruim"));
    }

    [Fact]
    public void Resumo_And_Notice_Texts()
    {
        var on = new PrinterState(true, null, null, null, null, null);
        // Being offline wins over any gcode_state. No state and IDLE both read "parada". PREPARE
        // and SLICING both read "preparando". 120 minutes shows as "2 h 00 min".
        Assert.Equal(["sem conexão", "parada", "parada", "imprimindo", "imprimindo 5% (faltam 2 h 00 min)", "preparando", "preparando", "pausada", "terminou", "falhou"],
            new[]
            {
                new PrinterState(false, "caiu", "RUNNING", 5, 10, null), on, on with { Estado = "IDLE" }, on with { Estado = "RUNNING" },
                on with { Estado = "RUNNING", Percentual = 5, MinutosRestantes = 120 }, on with { Estado = "PREPARE" }, on with { Estado = "SLICING" },
                on with { Estado = "PAUSE" }, on with { Estado = "FINISH" }, on with { Estado = "FAILED" },
            }.Select(s => s.Resumo));
        Assert.Equal("A impressora X1 terminou: caixa.", PrinterWatch.Notice("X1", new(PrintOutcome.Terminou, "caixa")));
        Assert.Equal("A impressora X1 falhou: caixa.", PrinterWatch.Notice("X1", new(PrintOutcome.Falhou, "caixa")));
        Assert.Equal("A impressora X1 terminou a impressão.", PrinterWatch.Notice("X1", new(PrintOutcome.Terminou, null)));
        // An empty job name reads the same as a missing one.
        Assert.Equal("A impressora X1 falhou na impressão.", PrinterWatch.Notice("X1", new(PrintOutcome.Falhou, "")));
    }
}
