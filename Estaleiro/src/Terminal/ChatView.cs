using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using Estaleiro.Core.Claude;
using Estaleiro.Core.State;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Estaleiro.Terminal;

/// <summary>
/// The conversation view. It uses the same WebView2 mechanism as the terminal:
/// a local HTML page (https://estaleiro.local/conversa.html) hosted beside .NET.
/// Messages arrive already structured; this page only draws them.
/// </summary>
public sealed class ChatView : UserControl
{
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    readonly IWebView2 _web;
    Task? _init;
    bool _ready;
    readonly List<string> _beforeReady = [];
    /// <summary>Arquivos marcados pelo usuário, à espera de serem enviados.</summary>
    readonly Dictionary<string, string> _attached = [];

    /// <summary>
    /// The composition control lets WPF content draw over the browser; the plain WebView2 is a
    /// separate window that always sits on top of WPF elements.
    /// </summary>
    public ChatView(bool composition = false)
    {
        _web = composition ? new WebView2CompositionControl() : new WebView2();
        _web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0x14, 0x14, 0x16);
        Content = _web;
    }

    /// <summary>A conversation: the already-built prompt plus the temporary display.</summary>
    public event Action<string, string, int>? Send;
    /// <summary>The Stop button in the status row.</summary>
    public event Action? Interrupt;
    /// <summary>Hop to the terminal for the few things a chat cannot do.</summary>
    public event Action? WantTerminal;
    /// <summary>The user asked to open a link in the browser.</summary>
    public event Action<string>? OpenLink;
    /// <summary>An answer to a question claude posed (AskUserQuestion).</summary>
    public event Action<int, IReadOnlyDictionary<string, string>>? Answer;

    /// <summary>Slash commands available in this project, fetched the first time the
    /// user types <c>/</c>. The view asks rather than wiring a file watcher:
    /// most sessions never press that key, so most sessions never read the disk.</summary>
    public Func<IReadOnlyList<SlashCommand>>? Commands { get; set; }

    /// <summary>
    /// Every caller shares one initialization task, so calling this repeatedly never creates a
    /// second CoreWebView2 or registers the handlers twice.
    /// </summary>
    public Task EnsureAsync() => _init ??= InitializeAsync();

    async Task InitializeAsync()
    {
        CoreWebView2Environment environment = await TerminalView.SharedEnvironment();
        await _web.EnsureCoreWebView2Async(environment);

        CoreWebView2 core = _web.CoreWebView2;
        CoreWebView2Settings s = core.Settings;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.AreDevToolsEnabled = System.Diagnostics.Debugger.IsAttached;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;

        // DenyCors keeps the app page from being read by other origins, while the wallpaper host
        // below allows it so the page can load the chosen image.
        core.SetVirtualHostNameToFolderMapping("estaleiro.local",
            Path.Combine(AppContext.BaseDirectory, "web"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        Directory.CreateDirectory(AppPaths.Wallpapers);
        core.SetVirtualHostNameToFolderMapping(
            TerminalView.WallpaperHostName,
            AppPaths.Wallpapers,
            CoreWebView2HostResourceAccessKind.Allow);

        core.WebMessageReceived += OnMessage;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        // Navigation is pinned to the conversation page; a link clicked inside the page is
        // cancelled here and can only reach the browser through the "link" message.
        core.NavigationStarting += (_, e) =>
        {
            string uri = e.Uri;
            if (!uri.StartsWith("https://estaleiro.local/conversa.html",
                StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        };
        core.Navigate("https://estaleiro.local/conversa.html");
    }

    public void Items(IReadOnlyList<ChatItem> items, bool reset)
    {
        // An empty non-reset batch changes nothing on the page, so it is not posted; an empty
        // reset still clears the page.
        if (items.Count == 0 && !reset) return;
        Post(JsonSerializer.Serialize(new
        {
            t = "items", reset,
            items = items.Select(i => new
            {
                id = i.Id, kind = i.Kind.ToString(), text = i.Text, at = i.At,
                tool = i.Tool, detail = i.Detail, status = i.Status,
                files = i.Files,
            }),
        }, Json));
    }

    public void State(string status, string reason, string pending, string who) =>
        Post(JsonSerializer.Serialize(new { t = "state", status, reason, pending, who }, Json));

    public void Ask(int? id, IReadOnlyList<AskQuestion>? questions) =>
        Post(JsonSerializer.Serialize(new
        {
            t = "ask", id,
            questions = questions?.Select(q => new
            {
                question = q.Question, header = q.Header, multiSelect = q.MultiSelect,
                options = q.Options.Select(o => new { label = o.Label, description = o.Description }),
            }),
        }, Json));

    public void Queue(IReadOnlyList<QueuedMessage> items) =>
        Post(JsonSerializer.Serialize(new
        {
            t = "queue",
            items = items.Select(q => new { id = q.Id, text = q.Text, files = q.Files, at = q.At, reason = q.Reason.ToString() }),
        }, Json));

    public void Startup(StartupPrompt? p) =>
        Post(JsonSerializer.Serialize(p is null
            ? new { t = "startup", kind = (string?)null, title = (string?)null, text = (string?)null, yesLabel = (string?)null, noLabel = (string?)null }
            : new { t = "startup", kind = p.Kind.ToString(), title = p.Title,
              text = p.Text, yesLabel = p.YesLabel, noLabel = p.NoLabel }, Json));

    /// <summary>The user chose yes or no on the startup or tool-permission card.</summary>
    public event Action<bool>? StartupAnswer;
    /// <summary>An appearance choice made in this view.</summary>
    public event Action<bool>? ThemeApplied;
    /// <summary>An appearance choice made in this view.</summary>
    public event Action<TerminalWallpaper>? WallpaperApplied;

    public void SetTheme(bool light)
    {
        Post(JsonSerializer.Serialize(new { t = "theme", light }));
        ThemeApplied?.Invoke(light);
    }

    public void SetWallpaper(TerminalWallpaper w)
    {
        Post(JsonSerializer.Serialize(TerminalView.WallpaperMessage(w)));
        WallpaperApplied?.Invoke(w);
    }

    public void Focus()
    {
        ((System.Windows.UIElement)_web).Focus();
        Post("{\"t\":\"focus\"}");
    }

    /// <summary>
    /// Messages posted before the page's script exists are queued, not discarded —
    /// otherwise the first reload after opening the window could lose its content.
    /// </summary>
    void Post(string json)
    {
        // Until the page reports "ready" its script cannot receive messages, so they wait in order
        // and are replayed by the "ready" handler.
        if (!_ready || _web.CoreWebView2 is null) { _beforeReady.Add(json); return; }
        _web.CoreWebView2.PostWebMessageAsJson(json);
    }

    void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
        JsonElement m = doc.RootElement;
        // GetProperty throws if "t" is absent, so every message from the page must carry it.
        switch (m.GetProperty("t").GetString())
        {
            case "ready":
                _ready = true;
                // The queue is replayed in the order it was posted, so a reset of items still
                // arrives before anything that follows it.
                foreach (string queued in _beforeReady) _web.CoreWebView2!.PostWebMessageAsJson(queued);
                _beforeReady.Clear();
                break;

            case "send":
            {
                string said = m.TryGetProperty("s", out var say) ? say.GetString() ?? "" : "";
                List<string> paths = new();
                if (m.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement f in files.EnumerateArray())
                    {
                        string? id = f.GetString();
                        // Remove both takes the path and forgets the attachment, so a file goes
                        // out with one send only; an id that is unknown or already sent adds
                        // nothing.
                        if (id is not null && _attached.Remove(id, out string? path)) paths.Add(path);
                    }
                string full = Attachments.Compose(said, paths);
                // A message holding only whitespace and no files is dropped; said is passed apart
                // from full so the display can omit the composed file references.
                if (full.Trim().Length > 0) Send?.Invoke(full, said, paths.Count);
                break;
            }

            case "attach":
            {
                string id = m.GetProperty("id").GetString() ?? "";
                string name = m.GetProperty("name").GetString() ?? "";
                string data = m.GetProperty("data").GetString() ?? "";
                // Saving runs in the background; the page learns the result through an "attached"
                // message, and the file counts only once it is in _attached.
                _ = SaveAttachment(id, name, data);
                break;
            }

            // With no Commands source the request is ignored, so the page never receives a list.
            case "commands" when Commands is not null:
                _ = SendCommands(Commands);
                break;

            case "detach":
            {
                string? id = m.GetProperty("id").GetString();
                if (id is not null) _attached.Remove(id);
                break;
            }

            case "interrupt":
                Interrupt?.Invoke();
                break;

            case "terminal":
                WantTerminal?.Invoke();
                break;

            case "answer":
            {
                // A malformed answer is dropped rather than raising Answer with a partial id.
                if (!m.TryGetProperty("id", out JsonElement idEl) || !idEl.TryGetInt32(out int idVal) ||
                    !m.TryGetProperty("answers", out JsonElement ans) || ans.ValueKind != JsonValueKind.Object)
                    break;
                Dictionary<string, string> map = [];
                // Non-string values are skipped, so a question answered with a number or array
                // simply has no entry.
                foreach (JsonProperty p in ans.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { } s)
                        map[p.Name] = s;
                Answer?.Invoke(idVal, map);
                break;
            }

            case "startup":
                // Anything other than a JSON boolean, including a missing "yes", is ignored
                // instead of counting as no.
                if (m.TryGetProperty("yes", out JsonElement yes) &&
                    yes.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    StartupAnswer?.Invoke(yes.GetBoolean());
                break;

            case "link":
            {
                string? url = m.GetProperty("url").GetString();
                if (url is not null) OpenLink?.Invoke(url);
                break;
            }
        }
    }

    /// <summary>
    /// Reads the project's built-in and skill commands off the UI thread and
    /// answers the fields that are still waiting. The request is sent once, so a
    /// failure is logged and the fields simply stay empty.
    /// </summary>
    async Task SendCommands(Func<IReadOnlyList<SlashCommand>> source)
    {
        try
        {
            IReadOnlyList<SlashCommand> found = await Task.Run(source);
            Post(JsonSerializer.Serialize(new
            {
                t = "commands",
                items = found.Select(c => new { name = c.Name, description = c.Description, kind = c.Kind }),
            }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Errors.Log("conversa (comandos)", ex);
        }
    }

    /// <summary>
    /// Writes the pasted or chosen file under the user profile, where Claude can
    /// reach it by path. The page is told only when the file is really on disk —
    /// offering to attach something that failed to save would invite a reference
    /// to a file that does not exist.
    /// </summary>
    async Task SaveAttachment(string id, string name, string base64)
    {
        try
        {
            string path = await Task.Run(() => Attachments.Save(
                AttachDir, name, Convert.FromBase64String(base64), DateTimeOffset.Now));
            // This runs back on the UI thread after the await, so _attached is only ever touched
            // from one thread.
            _attached[id] = path;
            Post(JsonSerializer.Serialize(new { t = "attached", id, ok = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or InvalidOperationException)
        {
            Post(JsonSerializer.Serialize(new
            {
                t = "attached", id, ok = false,
                message = ex is InvalidOperationException ? ex.Message : "Não consegui guardar o arquivo.",
            }));
        }
    }

    public void Close()
    {
        ((IDisposable?)_web)?.Dispose();
    }

    /// <summary>Where pasted images are written before being offered to Claude.</summary>
    public static string AttachDir { get; } =
        Path.Combine(AppPaths.Root, "anexos");
}
