using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Estaleiro.Core.State;
using Estaleiro.Core.Terminal;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Estaleiro.Terminal;

/// <summary>
/// The terminal surface: an HTML/CSS/JavaScript page hosted by WebView2 inside a
/// WPF window. .NET owns the ConPTY and every decision; the page only receives
/// text from .NET.
/// </summary>
public sealed class TerminalView : UserControl
{
    /// <summary>One WebView2 environment for the whole process; it caches the runtime.</summary>
    static Task<CoreWebView2Environment>? _environment;

    /// <summary>
    /// The first caller starts the creation and later callers await the same task, so both views
    /// share one user-data folder and one browser process.
    /// </summary>
    internal static Task<CoreWebView2Environment> SharedEnvironment() =>
        _environment ??= CoreWebView2Environment.CreateAsync(
            null,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Estaleiro", "WebView2"));

    internal static object WallpaperMessage(TerminalWallpaper wallpaper)
    {
        string? name = wallpaper.Arquivo;
        // A missing or deleted file gives a null url, so the page drops the image instead of
        // requesting one that is not there.
        string? existing = name is { Length: > 0 } && File.Exists(Path.Combine(AppPaths.Wallpapers, name))
            ? name
            : null;
        return new
        {
            t = "wallpaper",
            url = existing is null ? null : "https://" + WallpaperHostName + "/" + Uri.EscapeDataString(existing),
            size = Wallpaper.CssSize(wallpaper.Ampliar),
            position = Wallpaper.CssPosition(wallpaper.Alinhamento),
            opacity = Wallpaper.Opacity(wallpaper.Opacidade),
        };
    }

    readonly WebView2 _web = new()
    {
        DefaultBackgroundColor = System.Drawing.Color.FromArgb(0x14, 0x14, 0x16),
    };

    /// <summary>
    /// PTY output is copied here, on the reader thread, and posted to the page in one
    /// message at most once every 16 ms.
    ///
    /// Posting every fragment as it arrives was the freeze: `PostWebMessageAsJson`
    /// marshals across the WebView2 process boundary, and a full-screen redraw is
    /// dozens of fragments — dozens of cross-process round trips, each of which
    /// blocks the window's message loop while Chromium's WebMessage handler runs.
    /// A few large messages cost the same CPU as many small ones and let the pump
    /// breathe between them. A timer rather than a size threshold, because a quiet
    /// terminal must still echo what is being typed.
    /// </summary>
    readonly MemoryStream _pending = new();
    /// <summary>
    /// Guards _pending, which the PTY reader thread writes and the UI thread drains.
    /// </summary>
    readonly object _gate = new();
    /// <summary>Messages sent before the page has finished loading are queued.</summary>
    readonly List<object> _beforeReady = [];
    object? _wallpaperBeforeReady;
    readonly DispatcherTimer _flush;
    PseudoConsole? _pty;
    /// <summary>
    /// These are the sizes sent to a PTY attached before the page reports its real grid.
    /// </summary>
    short _cols = 120, _rows = 30;
    bool _ready;
    internal const string WallpaperHostName = "fundo.estaleiro.local";

    public (short Columns, short Rows) Size => (_cols, _rows);

    public TerminalView()
    {
        Content = _web;
        _flush = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Background,
            (_, _) => Flush(), Dispatcher);
    }

    /// <summary>
    /// Loads the WebView2 control and its page. Must be called once after the
    /// control is in the visual tree.
    /// </summary>
    public async Task InitializeAsync()
    {
        CoreWebView2Environment environment = await SharedEnvironment();
        await _web.EnsureCoreWebView2Async(environment);

        CoreWebView2 core = _web.CoreWebView2;
        CoreWebView2Settings s = core.Settings;
        s.AreDefaultContextMenusEnabled = false;   // the page has its own menu
        s.AreBrowserAcceleratorKeysEnabled = false;// F5, Ctrl+F, Ctrl+P do nothing
        s.AreDevToolsEnabled = Debugger.IsAttached;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;            // Ctrl+wheel would resize the cells

        core.SetVirtualHostNameToFolderMapping("estaleiro.local",
            Path.Combine(AppContext.BaseDirectory, "web"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        Directory.CreateDirectory(AppPaths.Wallpapers);
        core.SetVirtualHostNameToFolderMapping(
            WallpaperHostName,
            AppPaths.Wallpapers,
            CoreWebView2HostResourceAccessKind.Allow);

        core.WebMessageReceived += OnMessage;
        core.NewWindowRequested += (_, e) => e.Handled = true;

        // The page reports back once it is ready; output that arrives before that
        // waits in the buffer.
        core.Navigate("https://estaleiro.local/terminal.html");
    }

    public void Attach(PseudoConsole pty)
    {
        Detach();
        _pty = pty;
        _pty.Output += OnOutput;
        _pty.Resize(_cols, _rows);
    }

    public void WriteNotice(string text) => Post(new { t = "notice", text });

    /// <summary>Applies the user's appearance choice on startup, before any session runs.</summary>
    public void SetTheme(bool light) => Post(new { t = "theme", light });

    /// <summary>Applies the image chosen for the terminal surface.</summary>
    public void SetWallpaper(TerminalWallpaper w)
    {
        var payload = WallpaperMessage(w);

        // Only the latest wallpaper is kept before ready, so repeated choices during load replace
        // each other instead of piling up.
        if (!_ready || _web.CoreWebView2 is null) _wallpaperBeforeReady = payload;
        else Post(payload);
    }

    /// <summary>
    /// Gives keyboard focus to the browser control and tells the page to focus
    /// the terminal.
    /// </summary>
    public new void Focus()
    {
        ((UIElement)_web).Focus();
        Post(new { t = "focus" });
    }

    /// <summary>
    /// Raised with every piece of input typed in the page. When no process is
    /// attached, InputWithoutProcess is raised as well, so the input is not
    /// discarded silently while the terminal looks alive.
    /// </summary>
    public event Action<string>? UserInput;
    public event Action<string>? InputWithoutProcess;

    #region PTY → page

    void OnOutput(byte[] chunk)
    {
        // Reader thread. Just accumulate; never touch the UI from here, never block.
        lock (_gate) _pending.Write(chunk);
        // Starting the timer only when it is idle keeps one 16 ms deadline for a burst; restarting
        // it on every chunk would postpone the flush for as long as output kept coming.
        Dispatcher.BeginInvoke(() => { if (!_flush.IsEnabled) _flush.Start(); });
    }

    void Flush()
    {
        // Stopping first makes the timer one-shot; new output starts it again.
        _flush.Stop();
        // Before ready the bytes stay in _pending, and the "ready" handler starts the timer to
        // send them.
        if (!_ready) return;
        byte[] data;
        lock (_gate)
        {
            if (_pending.Length == 0) return;
            data = _pending.ToArray();
            // SetLength(0) reuses the buffer, and copying under the lock lets the reader keep
            // writing while the message is posted.
            _pending.SetLength(0);
        }
        // Base64 keeps any byte sequence intact across the JSON boundary.
        Post(new { t = "out", d = Convert.ToBase64String(data) });
    }

    void Post(object message)
    {
        if (!_ready || _web.CoreWebView2 is null) { _beforeReady.Add(message); return; }
        _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    #endregion

    #region page → PTY

    void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
        JsonElement m = doc.RootElement;
        switch (m.GetProperty("t").GetString())
        {
            case "ready":
                _ready = true;
                foreach (object queued in _beforeReady) Post(queued);
                _beforeReady.Clear();
                // The wallpaper goes after the queued messages, so it overrides any older theme
                // state they carry.
                if (_wallpaperBeforeReady is not null) Post(_wallpaperBeforeReady);
                _wallpaperBeforeReady = null;
                // The page's first size is applied right away so the process redraws for the real
                // grid.
                Resize(m);
                if (!_flush.IsEnabled) _flush.Start();  // output that arrived early
                break;

            case "size":
                Resize(m);
                break;

            case "in":
                string d = m.GetProperty("d").GetString() ?? "";
                UserInput?.Invoke(d);
                // UserInput is raised even without a process, so observers see every keystroke.
                if (_pty is null) InputWithoutProcess?.Invoke(d);
                else _pty.Write(Encoding.UTF8.GetBytes(d));
                break;

            case "paste":
                Paste();
                break;

            case "link":
                // Links are opened by .NET. Only web schemes.
                if (Uri.TryCreate(m.GetProperty("url").GetString(), UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    try { Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }); }
                    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
                break;
        }
    }

    void Resize(JsonElement m)
    {
        if (!m.TryGetProperty("cols", out var c) || !m.TryGetProperty("rows", out var r)) return;
        // The casts wrap page values above 32767 instead of throwing.
        _cols = (short)c.GetInt32();
        _rows = (short)r.GetInt32();
        _pty?.Resize(_cols, _rows);
    }

    /// <summary>
    /// Clipboard with an image → send Ctrl+V (22) to Claude Code, which reads the image
    /// from clipboard itself. With text → send the text to the page.
    /// </summary>
    void Paste()
    {
        if (_pty is null) return;
        try
        {
            if (Clipboard.ContainsImage() || Clipboard.ContainsFileDropList())
            {
                // 0x16 is the control character produced by Ctrl+V.
                _pty.Write([0x16]);                 // Ctrl+V → Claude faz a cola nativa
                UserInput?.Invoke("\u0016");
            }
            else if (Clipboard.ContainsText())
            {
                // Text goes through the page rather than straight to the PTY, so the page decides
                // how the paste is framed.
                Post(new { t = "text", value = Clipboard.GetText() });
            }
        }
        catch (System.Runtime.InteropServices.ExternalException) { /* clipboard busy */ }
    }

    #endregion

    public void Detach()
    {
        // Unsubscribing stops a PTY that is still running from writing into this view after a new
        // one is attached.
        if (_pty is not null) _pty.Output -= OnOutput;
        _pty = null;
    }

    public void Close()
    {
        Detach();
        _flush.Stop();
        _web.Dispose();
    }
}
