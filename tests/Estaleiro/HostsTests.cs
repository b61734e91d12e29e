using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using Estaleiro.Core.Browser;
using Tests.Core;
using Xunit;

// Namespace Tests, as EstaleiroTests.cs explains: Tests.Estaleiro would hide the root Estaleiro namespace.
namespace Tests;

/// <summary>
/// WP-E: BrowserHost is WebView2 and is not built here, so its contract with the CDP gateway is
/// checked through Core's CdpProxy with a backend that keeps it: the hidden page answers "closed"
/// and stays, and tabs in the profile's own context are opened by the host.
/// </summary>
public class HostsTests : IDisposable
{
    /// <summary>Keeps EST-G27: its own tabs (T…) and the hidden page are closed (or kept) here, nothing else.</summary>
    sealed class HostLikeBackend(int port) : IBrowserBackend
    {
        public readonly List<string> Calls = [];
        int _n;
        public string? HiddenTargetId => "HID";
        public string? DefaultContextId => "CTX";
        public Task<int> EnsureStartedAsync() => Task.FromResult(port);
        public Task<string> CreatePageAsync(string url) { lock (Calls) Calls.Add("new " + url); return Task.FromResult("T" + ++_n); }
        public Task<bool> ClosePageAsync(string targetId) { lock (Calls) Calls.Add("close " + targetId); return Task.FromResult(targetId == HiddenTargetId || targetId.StartsWith('T')); }
    }

    readonly FakeCdpBrowser _browser = new();
    readonly HostLikeBackend _backend;
    readonly CdpProxy _proxy;

    public HostsTests()
    {
        _backend = new HostLikeBackend(_browser.Port);
        _proxy = new CdpProxy(_backend);
        _proxy.Start(0);
    }

    public void Dispose() { _proxy.Dispose(); _browser.Dispose(); }

    [Fact]
    public async Task CdpProxy_CloseHiddenTargetNotForwarded()
    {
        using var http = new HttpClient();
        Assert.Equal("Target is closing", await http.GetStringAsync(_proxy.Endpoint + "/json/close/HID"));
        Assert.Equal(["close HID"], _backend.Calls);
        Assert.DoesNotContain(_browser.Paths, p => p.Contains("HID"));
    }

    [Fact]
    public async Task CdpProxy_CreateTargetDefaultContextGoesToBackend()
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_proxy.Port}/devtools/browser/b1"), default);
        // Without a context, then in the profile's own context.
        foreach (var (id, context) in new[] { (1, ""), (2, ",\"browserContextId\":\"CTX\"") })
        {
            var send = "{\"id\":" + id + ",\"method\":\"Target.createTarget\",\"params\":{\"url\":\"https://a.example\"" + context + "}}";
            await ws.SendAsync(Encoding.UTF8.GetBytes(send), WebSocketMessageType.Text, true, default);
            Assert.Equal("{\"id\":" + id + ",\"result\":{\"targetId\":\"T" + id + "\"}}", await BrowserTests.Receive(ws));
            Assert.Equal(CdpRules.TargetCreated("T" + id, "https://a.example", "CTX"), await BrowserTests.Receive(ws));
        }
        Assert.Equal(["new https://a.example", "new https://a.example"], _backend.Calls);
        Assert.Empty(_browser.Messages);
    }
}
