using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Estaleiro.Core.State;
using Estaleiro.Core.WhatsApp;
using Estaleiro.Shell;
using Microsoft.Web.WebView2.Core;

namespace Estaleiro.WhatsApp;

/// <summary>
/// O WhatsApp Web do Estaleiro, numa página que nunca aparece, com perfil próprio: as sessões, o
/// teste das configurações e os avisos das impressoras enviam por aqui. Os resultados são o
/// vocabulário que <see cref="WhatsAppSend.Describe"/> lê.
/// </summary>
public sealed class WhatsAppHost
{
    private const string Home = "https://web.whatsapp.com/";

    /// <summary>The login lives here and persists; it is not the browser's profile, so agents never see this page over CDP.</summary>
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Estaleiro", "WhatsApp");

    /// <summary>Os passos do último envio, para a pessoa conferir (o painel e a skill apontam para cá).</summary>
    private static readonly string LastSend = Path.Combine(AppPaths.Root, "whatsapp", "ultimo-envio.txt");

    private static readonly TimeSpan OpenWait = TimeSpan.FromSeconds(60), FindWait = TimeSpan.FromSeconds(15), SentWait = TimeSpan.FromSeconds(30);

    /// <summary>The hidden page has a size of its own, so WhatsApp lays out its full two-pane view.</summary>
    private static readonly System.Drawing.Rectangle HiddenBounds = new(0, 0, 1200, 900);

    /// <summary>
    /// The page work, run with ExecuteScriptAsync. Every function is synchronous and returns a string
    /// or a boolean; the C# side polls.
    /// </summary>
    private const string Script = """
        const $ = s => document.querySelector(s);
        // Text of an element as typed: text nodes, emoji images by their alt, line breaks.
        const textOf = el => {
          let s = '';
          const w = document.createTreeWalker(el, NodeFilter.SHOW_TEXT | NodeFilter.SHOW_ELEMENT);
          while (w.nextNode()) {
            const n = w.currentNode;
            if (n.nodeType === 3) s += n.nodeValue;
            else if (n.tagName === 'IMG') s += n.alt || '';
            else if (n.tagName === 'BR' || n.tagName === 'P') s += '\n';
          }
          return s;
        };
        const composer = () => $('#main footer div[contenteditable="true"]');
        const qr = () => !$('#pane-side') && !!$('[data-ref] canvas, canvas[aria-label]');
        const state = () => $('#pane-side') ? 'conectado' : qr() ? 'qr' : 'carregando';
        const probe = () => {
          if (qr()) return 'qr';
          const d = $('[data-animate-modal-popup="true"], [role="dialog"]');
          if (d && /inv[aá]lid/i.test(d.innerText)) return 'invalido';
          return composer() ? 'conversa' : '';
        };
        const clear = el => {
          el.focus();
          document.execCommand('selectAll', false, null);
          document.execCommand('delete', false, null);
        };
        const search = name => {
          const box = $('#side div[contenteditable="true"], #side input');
          if (!box) return false;
          clear(box);
          document.execCommand('insertText', false, name);
          return true;
        };
        // The message goes in as a paste, as the editor expects for several lines.
        const paste = text => {
          const c = composer();
          if (!c) return false;
          clear(c);
          const data = new DataTransfer();
          data.setData('text/plain', text);
          c.dispatchEvent(new ClipboardEvent('paste', { clipboardData: data, bubbles: true, cancelable: true }));
          return true;
        };
        // When the editor ignored the paste: typed, line by line.
        const typeIn = text => {
          const c = composer();
          if (!c) return false;
          clear(c);
          text.split('\n').forEach((line, i) => {
            if (i) document.execCommand('insertLineBreak', false, null);
            if (line) document.execCommand('insertText', false, line);
          });
          return true;
        };
        const draft = () => {
          const c = composer();
          return c ? textOf(c) : '';
        };
        const pick = name => {
          const hit = [...document.querySelectorAll('#pane-side span[title]')].find(s => s.getAttribute('title') === name);
          if (!hit) return false;
          const row = hit.closest('[role="listitem"], [role="row"], [tabindex]') || hit;
          for (const t of ['mousedown', 'mouseup', 'click'])
            row.dispatchEvent(new MouseEvent(t, { bubbles: true, cancelable: true, view: window }));
          return true;
        };
        const title = () => {
          const h = $('#main header');
          const s = h && (h.querySelector('span[dir="auto"][title]') || h.querySelector('span[dir="auto"]'));
          return s ? s.textContent : '';
        };
        // The bubbles already there are marked, so the one this send adds is the last unmarked one.
        const mark = () => {
          document.querySelectorAll('#main .message-out').forEach(m => m.setAttribute('data-estaleiro', '1'));
          return true;
        };
        const send = () => {
          const f = $('#main footer');
          const b = f && f.querySelector('[data-icon="send"], [data-icon="wds-ic-send-filled"], button[aria-label="Enviar"], button[aria-label="Send"]');
          if (!b) return false;
          (b.closest('button') || b).click();
          return true;
        };
        const status = () => {
          const mine = [...document.querySelectorAll('#main .message-out:not([data-estaleiro])')];
          const m = mine[mine.length - 1];
          if (!m) return 'nenhuma';
          if (m.querySelector('[data-icon="msg-time"]')) return 'relogio';
          return m.querySelector('[data-icon^="msg-"]') ? 'saiu' : 'sem-status';
        };
        """;

    private readonly Dispatcher _ui;
    /// <summary>One page, so one send at a time.</summary>
    private readonly SemaphoreSlim _queue = new(1, 1);
    /// <summary>Made on first use, never in the ctor; touched on the UI thread only.</summary>
    private Task<CoreWebView2Controller>? _page;
    /// <summary>Never shown: it holds the page while no window shows it.</summary>
    private Window? _helper;
    private Window? _shown;
    private Task? _shownClosed;

    public WhatsAppHost(Dispatcher ui) => _ui = ui;

    /// <summary>O título das configurações, lido a cada envio; vai em negrito na primeira linha.</summary>
    public Func<string>? MessageTitle { get; set; }

    private nint Hidden => new WindowInteropHelper(_helper ??= new Window()).EnsureHandle();

    private Task<CoreWebView2Controller> Page() => _page ??= CreatePage();

    private async Task<CoreWebView2Controller> CreatePage()
    {
        var environment = await CoreWebView2Environment.CreateAsync(null, DataDir);
        var controller = await environment.CreateCoreWebView2ControllerAsync(Hidden);
        controller.IsVisible = false;
        controller.Bounds = HiddenBounds;
        await Navigate(controller.CoreWebView2, Home);
        return controller;
    }

    private static Task Navigate(CoreWebView2 page, string url)
    {
        var done = new TaskCompletionSource();
        void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            page.NavigationCompleted -= Completed;
            done.TrySetResult();
        }
        page.NavigationCompleted += Completed;
        page.Navigate(url);
        return done.Task;
    }

    /// <summary>Runs one of the script's functions and gives its value: a string as is, anything else as JSON.</summary>
    private static async Task<string> Js(CoreWebView2 page, string call)
    {
        using var result = JsonDocument.Parse(await page.ExecuteScriptAsync("(() => {\n" + Script + "\nreturn " + call + ";\n})()"));
        return result.RootElement.ValueKind == JsonValueKind.String ? result.RootElement.GetString()! : result.RootElement.GetRawText();
    }

    private static string Arg(string text) => JsonSerializer.Serialize(text);

    /// <summary>Polls until <paramref name="done"/> or the time is up, and gives the last value read.</summary>
    private static async Task<string> Until(CoreWebView2 page, string call, Func<string, bool> done, TimeSpan wait, CancellationToken ct)
    {
        var end = DateTime.UtcNow + wait;
        while (true)
        {
            var value = await Js(page, call);
            if (done(value) || DateTime.UtcNow >= end)
                return value;
            await Task.Delay(500, ct);
        }
    }

    /// <summary>
    /// Envia em segundo plano e diz o que houve: ENVIADA, PENDENTE, NAO ENVIADO: motivo ou SEM
    /// CONFIRMACAO. <paramref name="ct"/> só cancela antes do clique em enviar.
    /// </summary>
    public Task<string> SendAsync(WhatsAppContact to, string text, CancellationToken ct = default) =>
        _ui.InvokeAsync(() => Send(to, text, ct)).Task.Unwrap();

    private async Task<string> Send(WhatsAppContact to, string text, CancellationToken ct)
    {
        await _queue.WaitAsync(ct);
        try
        {
            Begin(to);
            string result;
            try
            {
                result = await Steps(to, WhatsAppSend.WithTitle(MessageTitle?.Invoke() ?? "", text), ct);
            }
            catch (OperationCanceledException)
            {
                Step("cancelado antes de enviar");
                throw;
            }
            catch (Exception e)
            {
                Errors.Log("whatsapp", e);
                result = "NAO ENVIADO: " + e.Message;
            }
            Step("resultado: " + result);
            return result;
        }
        finally
        {
            _queue.Release();
        }
    }

    private async Task<string> Steps(WhatsAppContact to, string message, CancellationToken ct)
    {
        var page = (await Page()).CoreWebView2;
        // People go by number; groups and contacts without one, by their exact name in the search.
        bool byNumber = !to.Grupo && !string.IsNullOrEmpty(to.Numero);
        Step("1. abrir a conversa " + (byNumber ? "pelo número " + to.Numero : "pela busca: " + to.Nome));
        if (byNumber)
        {
            await Navigate(page, Home + "send?phone=" + Uri.EscapeDataString(to.Numero!));
            var seen = await Until(page, "probe()", s => s is "qr" or "invalido" or "conversa", OpenWait, ct);
            if (seen == "qr")
                return "NAO ENVIADO: qr";
            if (seen == "invalido")
                return "NAO ENVIADO: numero invalido";
            if (seen != "conversa")
                return "NAO ENVIADO: a conversa não abriu a tempo";
        }
        else
        {
            var state = await Until(page, "state()", s => s != "carregando", OpenWait, ct);
            if (state == "qr")
                return "NAO ENVIADO: qr";
            if (state != "conectado")
                return "NAO ENVIADO: o WhatsApp não carregou a tempo";
            if (await Js(page, "search(" + Arg(to.Nome) + ")") != "true")
                return "NAO ENVIADO: a busca do WhatsApp não apareceu";
            if (await Until(page, "pick(" + Arg(to.Nome) + ")", s => s == "true", FindWait, ct) != "true")
                return "NAO ENVIADO: " + to.Nome + " não foi encontrado na busca";
        }

        Step("2. conferir o nome da conversa");
        var name = await Until(page, "title()", s => byNumber ? s.Length > 0 : s == to.Nome, FindWait, ct);
        Step("   conversa aberta: " + name);
        if (name.Length == 0 || !byNumber && name != to.Nome)
            return "NAO ENVIADO: a conversa aberta é “" + name + "”, não " + to.Nome;

        ct.ThrowIfCancellationRequested();
        Step("3. pôr o texto no rascunho e conferir");
        if (await Js(page, "paste(" + Arg(message) + ")") != "true")
            return "NAO ENVIADO: o campo da mensagem não apareceu";
        var want = Bare(message);
        // The editor shows the text a moment after the paste; one that ignored it gets the text typed.
        var draft = await Until(page, "draft()", s => Bare(s) == want, TimeSpan.FromSeconds(2), ct);
        if (Bare(draft).Length == 0)
        {
            await Js(page, "typeIn(" + Arg(message) + ")");
            draft = await Until(page, "draft()", s => Bare(s) == want, TimeSpan.FromSeconds(3), ct);
        }
        if (Bare(draft) != want)
            return "NAO ENVIADO: o rascunho ficou diferente do texto";

        ct.ThrowIfCancellationRequested();
        await Js(page, "mark()");
        Step("4. enviar");
        if (await Until(page, "send()", s => s == "true", TimeSpan.FromSeconds(5), ct) != "true")
            return "NAO ENVIADO: o botão de enviar não apareceu";

        // After the click the outcome is always reported, whatever the caller does.
        try
        {
            Step("5. esperar a mensagem sair do relógio");
            var status = await Until(page, "status()", s => s == "saiu", SentWait, CancellationToken.None);
            Step("   estado da mensagem: " + status);
            return status switch
            {
                "saiu" => "ENVIADA para " + to.Nome,
                "relogio" => "PENDENTE",
                _ => "SEM CONFIRMACAO",
            };
        }
        catch (Exception e)
        {
            Errors.Log("whatsapp (depois de enviar)", e);
            return "SEM CONFIRMACAO";
        }
    }

    /// <summary>The draft is compared without whitespace: the editor turns line breaks into paragraphs.</summary>
    private static string Bare(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c)));

    private static void Begin(WhatsAppContact to) => Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} envio para {to.Linha}\n", append: false);

    private static void Step(string line) => Write($"{DateTime.Now:HH:mm:ss} {line}\n", append: true);

    /// <summary>The steps file is a help for the person; failing to write it never stops a send.</summary>
    private static void Write(string text, bool append)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LastSend)!);
            if (append)
                File.AppendAllText(LastSend, text);
            else
                File.WriteAllText(LastSend, text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Abre a página se preciso e diz "conectado", "qr" ou "carregando"; "erro" quando não abriu.</summary>
    public Task<string> StateAsync() => _ui.InvokeAsync(async () =>
    {
        try
        {
            var page = (await Page()).CoreWebView2;
            // A page that just opened is given a while to settle on one of the two answers.
            return await Until(page, "state()", s => s != "carregando", FindWait, CancellationToken.None);
        }
        catch (Exception e)
        {
            Errors.Log("whatsapp (conexão)", e);
            return "erro";
        }
    }).Task.Unwrap();

    /// <summary>
    /// Mostra a página numa janela (para o QR code ou ver uma conversa). Ao fechar, ela volta para
    /// trás e continua conectada; a tarefa termina quando a janela fecha.
    /// </summary>
    public Task ShowAsync(Window? owner) => _ui.InvokeAsync(async () =>
    {
        if (_shown != null)
        {
            _shown.Activate();
            await _shownClosed!;
            return;
        }
        CoreWebView2Controller controller;
        try
        {
            controller = await Page();
        }
        catch (Exception e)
        {
            Errors.Log("whatsapp (mostrar)", e);
            return;
        }
        var closed = new TaskCompletionSource();
        var area = new System.Windows.Controls.Grid();
        var window = new Window { Title = "WhatsApp do Estaleiro", Width = 1100, Height = 800, Content = area };
        if (owner != null)
            window.Owner = owner;
        Glass.Dress(window);
        // Bounds are in physical pixels, the client area in device-independent units.
        void Fit()
        {
            var dpi = VisualTreeHelper.GetDpi(window);
            controller.Bounds = new System.Drawing.Rectangle(0, 0, (int)(area.ActualWidth * dpi.DpiScaleX), (int)(area.ActualHeight * dpi.DpiScaleY));
        }
        area.SizeChanged += (_, _) => Fit();
        window.Closed += (_, _) =>
        {
            controller.IsVisible = false;
            controller.ParentWindow = Hidden;
            controller.Bounds = HiddenBounds;
            _shown = null;
            closed.TrySetResult();
        };
        _shown = window;
        _shownClosed = closed.Task;
        window.Show();
        controller.ParentWindow = new WindowInteropHelper(window).Handle;
        Fit();
        controller.IsVisible = true;
        controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        await closed.Task;
    }).Task.Unwrap();
}
