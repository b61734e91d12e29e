using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Estaleiro.Core.Browser;
using Estaleiro.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Estaleiro.Browser;

/// <summary>
/// O navegador do Estaleiro, servido aos agentes pelo <see cref="CdpProxy"/>: uma janela de abas,
/// cada aba um WebView2 do mesmo ambiente (um só processo do navegador, com a porta CDP aberta
/// só para a máquina), e uma página oculta que mantém o navegador vivo quando não há aba.
/// </summary>
public sealed class BrowserHost : IBrowserBackend, IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// O perfil do navegador. Não é a pasta das páginas do próprio Estaleiro (terminal, conversa):
    /// o WebView2 recusa um segundo ambiente na mesma pasta com outros argumentos, e essas páginas
    /// não podem virar alvos que os agentes vejam.
    /// </summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Estaleiro", "Navegador");

    private readonly Dispatcher _ui;
    private readonly object _gate = new();
    /// <summary>One start for every caller; cleared when the browser process ends.</summary>
    private Task<int>? _started;
    private CoreWebView2Environment? _environment;
    /// <summary>Never shown: it only gives the hidden page a window handle.</summary>
    private Window? _helper;
    private CoreWebView2Controller? _hidden;
    private Window? _window;
    private TextBox? _address;
    private TabControl? _tabs;
    private Grid? _pages;
    /// <summary>The tabs by CDP target id; touched on the UI thread only. Each TabItem's Tag is its WebView2.</summary>
    private readonly Dictionary<string, TabItem> _open = [];
    // Read by the proxy's threads.
    private volatile string? _hiddenTargetId;
    private volatile string? _defaultContextId;

    /// <summary>Nada começa aqui: o primeiro pedido CDP (ou o primeiro link) sobe o navegador.</summary>
    public BrowserHost(Dispatcher ui) => _ui = ui;

    public string? HiddenTargetId => _hiddenTargetId;

    /// <summary>O contexto do perfil, o mesmo de todas as abas.</summary>
    public string? DefaultContextId => _defaultContextId;

    public Task<int> EnsureStartedAsync()
    {
        lock (_gate)
            return _started ??= _ui.InvokeAsync(StartAsync).Task.Unwrap();
    }

    private async Task<int> StartAsync()
    {
        // A free loopback port, released at once for the browser to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var environment = await CoreWebView2Environment.CreateAsync(null, DataDir,
            new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--remote-debugging-port=" + port });
        environment.BrowserProcessExited += (sender, _) => Exited(sender);
        _helper ??= new Window();
        var hidden = await environment.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(_helper).EnsureHandle());
        hidden.IsVisible = false;
        hidden.CoreWebView2.Navigate("about:blank");
        var info = TargetInfo(await hidden.CoreWebView2.CallDevToolsProtocolMethodAsync("Target.getTargetInfo", "{}"));
        _environment = environment;
        _hidden = hidden;
        _hiddenTargetId = info.GetProperty("targetId").GetString();
        _defaultContextId = info.TryGetProperty("browserContextId", out var context) ? context.GetString() : null;
        // The port is handed out only once the browser answers on it.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await Http.GetStringAsync($"http://127.0.0.1:{port}/json/version");
                return port;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && attempt < 50)
            {
                await Task.Delay(200);
            }
        }
    }

    private static JsonElement TargetInfo(string reply) => JsonDocument.Parse(reply).RootElement.GetProperty("targetInfo");

    /// <summary>The browser process ended: its tabs and hidden page went with it, and the next call starts it again.</summary>
    private void Exited(object? environment)
    {
        if (environment == null || !ReferenceEquals(environment, _environment))
            return;
        lock (_gate)
            _started = null;
        _environment = null;
        _hidden = null;
        _hiddenTargetId = null;
        _defaultContextId = null;
        _window?.Close();
    }

    /// <summary>Abre uma aba na janela do navegador e devolve o alvo dela, sem esperar a página carregar.</summary>
    public Task<string> CreatePageAsync(string url) => _ui.InvokeAsync(() => OpenTab(url)).Task.Unwrap();

    private async Task<string> OpenTab(string url)
    {
        await EnsureStartedAsync();
        var environment = _environment!;
        ShowWindow();
        var web = new WebView2();
        var title = new TextBlock { Text = url, MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var close = new Button { Content = "\u2715", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(6, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        var tab = new TabItem { Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { title, close } }, Tag = web };
        close.Click += (_, _) => CloseTab(tab);
        _pages!.Children.Add(web);
        _tabs!.Items.Add(tab);
        _tabs.SelectedItem = tab;
        await web.EnsureCoreWebView2Async(environment);
        var core = web.CoreWebView2;
        string id = TargetInfo(await core.CallDevToolsProtocolMethodAsync("Target.getTargetInfo", "{}")).GetProperty("targetId").GetString()!;
        _open[id] = tab;
        core.DocumentTitleChanged += (_, _) => title.Text = core.DocumentTitle;
        core.SourceChanged += (_, _) => { if (_tabs?.SelectedItem == tab) _address!.Text = core.Source; };
        core.WindowCloseRequested += (_, _) => CloseTab(tab);
        core.Navigate(url);
        return id;
    }

    /// <summary>A janela das abas; fechá-la fecha as abas, e a página oculta fica.</summary>
    private void ShowWindow()
    {
        if (_window != null)
            return;
        _address = new TextBox { Margin = new Thickness(8, 8, 8, 4), Padding = new Thickness(4, 2, 4, 2), FontSize = 13 };
        _address.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && BrowserUrl.Normalize(_address.Text) is { } url && Selected()?.CoreWebView2 is { } core)
                core.Navigate(url);
        };
        _tabs = new TabControl { Margin = new Thickness(8, 0, 8, 0) };
        _tabs.SelectionChanged += (_, e) => { if (e.OriginalSource == _tabs) ShowSelected(); };
        _pages = new Grid();
        var root = new DockPanel();
        DockPanel.SetDock(_address, Dock.Top);
        DockPanel.SetDock(_tabs, Dock.Top);
        root.Children.Add(_address);
        root.Children.Add(_tabs);
        root.Children.Add(_pages);
        var tabs = _tabs;
        _window = new Window { Title = "Navegador do Estaleiro", Width = 1200, Height = 800, Content = root };
        Glass.Dress(_window);
        _window.Closed += (_, _) =>
        {
            foreach (TabItem t in tabs.Items)
                ((WebView2)t.Tag).Dispose();
            _open.Clear();
            _window = null;
        };
        _window.Show();
    }

    /// <summary>Every tab's page stays in the window, so a tab being opened in the back still initializes; only the selected one shows.</summary>
    private void ShowSelected()
    {
        foreach (TabItem t in _tabs!.Items)
            ((WebView2)t.Tag).Visibility = t == _tabs.SelectedItem ? Visibility.Visible : Visibility.Hidden;
        _address!.Text = Selected()?.CoreWebView2?.Source ?? "";
    }

    private WebView2? Selected() => (_tabs?.SelectedItem as TabItem)?.Tag as WebView2;

    private void CloseTab(TabItem tab)
    {
        foreach (var (id, t) in _open)
            if (t == tab)
            {
                _open.Remove(id);
                break;
            }
        var web = (WebView2)tab.Tag;
        _tabs!.Items.Remove(tab);
        _pages!.Children.Remove(web);
        web.Dispose();
        if (_tabs.Items.Count == 0)
            _window?.Close();
    }

    /// <summary>
    /// Uma aba nossa fecha aqui. A página oculta responde que fechou e fica, senão o proxy pediria ao
    /// navegador para fechá-la. Qualquer outro alvo não é nosso.
    /// </summary>
    public Task<bool> ClosePageAsync(string targetId)
    {
        if (targetId == _hiddenTargetId)
            return Task.FromResult(true);
        return _ui.InvokeAsync(() =>
        {
            if (!_open.TryGetValue(targetId, out var tab))
                return false;
            CloseTab(tab);
            return true;
        }).Task;
    }

    /// <summary>Fecha a janela e a página oculta; o processo do navegador termina com elas.</summary>
    public void Dispose()
    {
        _environment = null;
        _window?.Close();
        _hidden?.Close();
        _hidden = null;
        _helper?.Close();
    }
}
