using System.Net.WebSockets;
using System.Text;
using Estaleiro.Core.Browser;
using Tests.Core;
using Xunit;

// Namespace Tests, as EstaleiroTests.cs explains: Tests.Estaleiro would hide the root Estaleiro namespace.
namespace Tests;

/// <summary>
/// WP-E: BrowserHost is WebView2 and is not built here, so its contract with the CDP gateway is
/// checked through Core's CdpProxy: a tab in the profile's own context (BrowserHost.DefaultContextId)
/// is opened by the host, not by the browser. Without a context, and closes, are Core's BrowserTests.
/// </summary>
public class HostsTests : IDisposable
{
    readonly FakeCdpBrowser _browser = new();
    readonly FakeBackend _backend;
    readonly CdpProxy _proxy;

    public HostsTests()
    {
        _backend = new FakeBackend(_browser.Port);
        _proxy = new CdpProxy(_backend);
        _proxy.Start(0);
    }

    public void Dispose() { _proxy.Dispose(); _browser.Dispose(); }

    [Fact]
    public async Task CdpProxy_CreateTargetDefaultContextGoesToBackend()
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_proxy.Port}/devtools/browser/b1"), default);
        var send = """{"id":1,"method":"Target.createTarget","params":{"url":"https://a.example","browserContextId":"CTX"}}""";
        await ws.SendAsync(Encoding.UTF8.GetBytes(send), WebSocketMessageType.Text, true, default);
        Assert.Equal("""{"id":1,"result":{"targetId":"T1"}}""", await BrowserTests.Receive(ws));
        Assert.Equal(CdpRules.TargetCreated("T1", "https://a.example", "CTX"), await BrowserTests.Receive(ws));
        Assert.Equal(["new https://a.example"], _backend.Calls);
        Assert.Empty(_browser.Messages);
    }
}
