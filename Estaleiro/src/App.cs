/*
 * Runs the application's lifetime: startup takes the single-instance lock, wires error logging,
 * glass and theme, builds the session manager and main window, restores sessions and listens for
 * arguments from later launches. Closing goes through Main_Closing and Quit, which share the
 * _quitting flag so that a real exit passes through the window's Closing handler without being
 * cancelled again. The window can be hidden to a tray icon or toggled from the FarolDock, and tray
 * visibility comes from two flags, _trayWanted and _farolUp. Both update paths, a downloaded setup
 * or a script, end in a forced Quit.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Estaleiro.Core.Claude;
using Estaleiro.Core.State;
using Estaleiro.Sessions;
using Estaleiro.Shell;
using PowerClaude;

namespace Estaleiro;

public partial class App : Application
{
    /// <summary>
    /// Read() is called wherever a setting matters rather than being cached in a field.
    /// </summary>
    private readonly JsonStore<AppSettings> _settings = new(AppPaths.Config);
    private readonly Updater _updater = new();
    private SingleInstance _instance;
    private MainWindow _main;
    private SessionManager _sessions;
    private System.Windows.Forms.NotifyIcon _tray;
    /// <summary>
    /// Set by ShowTray the first time the window is hidden to the tray, and never cleared here.
    /// </summary>
    private bool _trayWanted;
    /// <summary>
    /// Holds the negation of the flag the FarolDock callback reports; while true, UpdateTray keeps
    /// the tray icon hidden.
    /// </summary>
    private bool _farolUp;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    private FarolDock _dock;
    /// <summary>
    /// Time of the window's last Deactivated event, used by ToggleWindow's grace window.
    /// </summary>
    private DateTime _deactivated;
    /// <summary>
    /// Once true, Main_Closing lets the close through and RestartToUpdate does nothing.
    /// </summary>
    private bool _quitting;
    /// <summary>
    /// Blocks a second RestartToUpdateCanal while a check or download is running; cleared in its
    /// finally block.
    /// </summary>
    private bool _baixando;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Já tem um Estaleiro aberto: entrega o que o usuário pediu e sai.
        _instance = SingleInstance.TryAcquire(e.Args);
        if (_instance == null)
        {
            Shutdown();
            return;
        }

        // Exceptions from the UI thread are logged and marked handled, so the application keeps
        // running.
        DispatcherUnhandledException += (_, a) =>
        {
            Errors.Log("interface", a.Exception);
            a.Handled = true;
        };
        JsonStore.Failed += (file, ex) => Errors.Log(file, ex);

        // O vidro é lido antes da janela existir, para não entrar translúcida.
        Glass.Kind = _settings.Read().Vidro;

        Theme.Follow(this);

        // The located command is handed to the SessionManager, together with the transcript index
        // and the settings store.
        var claude = ClaudeCommand.Locate(Environment.GetEnvironmentVariable("PATH"),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        _sessions = new SessionManager(
            new TranscriptIndex(TranscriptIndex.DefaultProjectsDir), claude, _settings);

        // The window is created before CheckIdentities so that a changed-login notice can be put
        // on its bar.
        _main = new MainWindow(_sessions);
        // A null or empty result means no account changed; changed names are joined with ", " into
        // one notice.
        var trocadas = _sessions.Accounts.CheckIdentities();
        if (trocadas != null && trocadas.Count > 0)
        {
            _main.ShowBarNotice(
                "A conta " + string.Join(", ", trocadas) +
                " mudou de login e foi desativada. Confira nas Configurações.");
        }
        _main.Closing += Main_Closing;
        _main.Show();

        // A session named on the command line wins over the saved selection; it is selected only
        // after RestoreAll has run.
        var focus = SingleInstance.FocusArg(e.Args) ?? _sessions.SavedSelection;
        _sessions.RestoreAll();
        if (focus is { } f) _main.SelectSession(f);
        _main.RestoreCentral();

        // Arguments from later launches reveal the window, and the update argument also starts the
        // restart-to-update flow.
        _instance.ListenAsync(args =>
        {
            Reveal(SingleInstance.FocusArg(args));
            if (args.Contains(SingleInstance.UpdateArg)) RestartToUpdate();
        });

        _main.UpdateRequested += RestartToUpdate;
        // Each change reported by the updater is shown on the main window as its pending update.
        _updater.Changed += () => _main.ShowUpdate(_updater.Pending);
        _updater.Start();
        _main.Deactivated += (_, _) => _deactivated = DateTime.UtcNow;

        // O clique no farol mostra e esconde o Estaleiro; o menu do farol é o nosso.
        _dock = new FarolDock("Estaleiro",
            visivel => { _farolUp = !visivel; UpdateTray(); },
            _ => ToggleWindow(),
            FarolMenu);
    }

    /// <summary>Traz a janela para a frente e, se pedido, seleciona a sessão.</summary>
    private void Reveal(Guid? focus)
    {
        // _main is null when startup returned early, for example in a second instance.
        if (_main == null) return;
        _main.Show();
        // Show does not restore a minimized window, so the state is reset before Activate.
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
        if (focus is { } f) _main.SelectSession(f);
    }

    private void Main_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Sair de verdade passa por Quit; o fechar por X pode ir para a bandeja.
        if (_quitting) return;

        // The busy session count and the AoFechar setting together decide what the X button does.
        var busy = _sessions.BusyCount();
        switch (CloseDecision.OnWindowClose(_settings.Read().AoFechar, busy))
        {
            case CloseAction.Esconder:
                // Esconder cancels the close, makes sure the tray icon exists and hides the
                // window, so sessions keep running.
                e.Cancel = true;
                ShowTray();
                _main.Hide();
                break;
            case CloseAction.Perguntar:
                // Perguntar cancels this close and asks only after the handler returns; confirming
                // calls Quit(force: true), which sets _quitting, so the second Close passes
                // through.
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (Dialogs.Confirm(_main, "Fechar o Estaleiro",
                        $"{Dialogs.Busy(busy)} Fechar mesmo assim?", "Fechar", "Cancelar"))
                        Quit(force: true);
                }));
                break;
            default:
                // Real close: sessions are disposed and the tray icon is hidden, and Shutdown is
                // deferred until the Closing handler has returned.
                _quitting = true;
                _sessions.DisposeAll();
                if (_tray != null) _tray.Visible = false;
                Dispatcher.BeginInvoke(new Action(Shutdown));
                break;
        }
    }

    /// <summary>Sai do Estaleiro; sem force, confirma antes se há sessões ocupadas.</summary>
    private void Quit(bool force)
    {
        // Without force, declining the confirmation returns and leaves everything running.
        if (!force)
        {
            var busy = _sessions.BusyCount();
            if (CloseDecision.OnQuit(busy) == CloseAction.Perguntar &&
                !Dialogs.Confirm(_main, "Sair do Estaleiro",
                    $"{Dialogs.Busy(busy)} Sair mesmo assim?", "Sair", "Cancelar")) return;
        }
        // _quitting is set before _main.Close so that Main_Closing returns at once instead of
        // hiding or asking again.
        _quitting = true;
        _sessions.DisposeAll();
        if (_tray != null) _tray.Visible = false;
        _main.Close();
        Shutdown();
    }

    /// <summary>
    /// Reinicia para atualizar, pelo canal ou pelo script, conforme o modo de
    /// atualização, depois de confirmar com o usuário.
    /// </summary>
    private void RestartToUpdate()
    {
        if (_main == null || _quitting) return;
        // Canal mode hands off to the async download flow; the returned task is discarded.
        if (Updater.Modo == ModoAtualizacao.Canal)
        {
            _ = RestartToUpdateCanal();
            return;
        }
        if (Updater.Modo == ModoAtualizacao.Desligado)
        {
            _main.ShowBarNotice(
                "Este Estaleiro foi instalado pelo setup: a atualização automática ainda não está ligada. " +
                "Rode o setup novo para atualizar.");
            return;
        }
        // Script mode: the confirmation warns about busy sessions only when the count is above
        // zero.
        var busy = _sessions.BusyCount();
        var motivo = "O Estaleiro fecha, atualiza pelo GitHub e abre de novo, com as abas nas mesmas sessões." +
                     (busy > 0 ? " " + Dialogs.Busy(busy) + " O que estiver fazendo agora é interrompido." : "");
        if (!Dialogs.Confirm(_main, "Reiniciar para atualizar", motivo, "Reiniciar", "Cancelar")) return;
        // If the script cannot be launched, the application stays open and only a notice is shown.
        if (!Updater.RunScript())
        {
            _main.ShowBarNotice("Não deu para abrir o atualizar.ps1: veja o log de erros do Estaleiro.");
            return;
        }
        Quit(force: true);
    }

    private async Task RestartToUpdateCanal()
    {
        if (_main == null || _quitting || _baixando) return;
        _baixando = true;
        try
        {
            // The update server is queried only when no available version is cached yet.
            if (_updater.Disponivel == null) await _updater.Check();
            var m = _updater.Disponivel;
            // Still null after the check means there is nothing newer to install.
            if (m == null)
            {
                _main.ShowBarNotice("O Estaleiro já está na versão mais nova.");
                return;
            }
            var busy = _sessions.BusyCount();
            var motivo = "O Estaleiro fecha, baixa a versão " + m.Versao + " e reinstala, com as abas nas mesmas sessões." +
                         (busy > 0 ? " " + Dialogs.Busy(busy) + " O que estiver fazendo agora é interrompido." : "");
            if (!Dialogs.Confirm(_main, "Reiniciar para atualizar", motivo, "Reiniciar", "Cancelar")) return;
            _main.ShowBarNotice("Baixando a versão " + m.Versao + "…");
            // A null path covers both a failed download and a file that does not match the
            // manifest hash, as the notice says.
            var caminho = await Updater.BaixarSetup(m);
            if (caminho == null)
            {
                _main.ShowBarNotice("Não deu para baixar a atualização, ou o arquivo não confere com o SHA-256 do manifesto. Nada foi instalado.");
                return;
            }
            if (!Updater.RunSetup(caminho))
            {
                _main.ShowBarNotice("Não deu para abrir o setup: veja o log de erros do Estaleiro.");
                return;
            }
            // Quit is forced because busy sessions were already mentioned in the confirmation
            // above.
            Quit(force: true);
        }
        finally { _baixando = false; }
    }

    /// <summary>O farol: mostra a janela quando está escondida e a esconde quando está na frente.</summary>
    private void ToggleWindow()
    {
        if (_main == null) return;
        // 600 ms de graça: o clique do farol já tirou o foco da janela antes de
        // chamar aqui, e sem isso o farol nunca esconderia o que acabou de abrir.
        var focused = _main.IsActive ||
                      (DateTime.UtcNow - _deactivated) < TimeSpan.FromMilliseconds(600);
        // Example: the window lost focus 200 ms ago because of the farol click, so it counts as
        // focused and is hidden; 2 s ago it counts as unfocused and Reveal brings it forward.
        if (_main.IsVisible && focused && _main.WindowState != WindowState.Minimized)
        {
            // With Bandeja the window goes to the tray, matching what the X button does;
            // otherwise it is only minimized so it stays reachable from the taskbar.
            if (_settings.Read().AoFechar == CloseBehavior.Bandeja)
            {
                ShowTray();
                _main.Hide();
            }
            else _main.WindowState = WindowState.Minimized;
            return;
        }
        Reveal(null);
    }

    private void FarolMenu(FarolDock.Anchor anchor)
    {
        if (_main == null) return;
        var menu = new System.Windows.Controls.ContextMenu();
        // Each click defers its action with BeginInvoke so that it runs after the menu's click
        // handling has finished.
        void Item(string text, Action run)
        {
            var item = new System.Windows.Controls.MenuItem { Header = text };
            item.Click += (_, _) => Dispatcher.BeginInvoke(run);
            menu.Items.Add(item);
        }
        Item("Abrir", () => Reveal(null));
        Item("Configurações", () =>
        {
            Reveal(null);
            _main.OpenSettings();
        });
        menu.Items.Add(new System.Windows.Controls.Separator());
        Item("Sair", () => Quit(force: false));

        var source = PresentationSource.FromVisual(_main);
        // TransformFromDevice.M11 converts device pixels to WPF units; at 150% scaling it is about
        // 0.667, so a cursor X of 1500 becomes 1000, and without a presentation source it falls
        // back to 1.
        var scale = source?.CompositionTarget.TransformFromDevice.M11 ?? 1d;
        if (anchor != null)
            FarolDock.PlaceMenu(menu, anchor, scale);
        else
        {
            // Sem âncora: o menu nasce onde o cursor está.
            var p = System.Windows.Forms.Cursor.Position;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
            menu.HorizontalOffset = p.X * scale;
            menu.VerticalOffset = p.Y * scale;
        }
        menu.Opened += (_, _) =>
        {
            // Once open, the menu's own window is brought to the foreground and raised with
            // BringToTop.
            if (PresentationSource.FromVisual(menu) is HwndSource h)
            {
                SetForegroundWindow(h.Handle);
                FarolDock.BringToTop(h.Handle);
            }
        };
        menu.IsOpen = true;
    }

    /// <summary>
    /// Mostra ou esconde o ícone conforme pedido e farol. O farol tem prioridade:
    /// quando está subido não há motivo para um ícone paralelo, e quando baixa de
    /// novo o ícone volta sozinho sem precisar virar a configuração.
    /// </summary>
    private void UpdateTray()
    {
        // Example: the tray is wanted but the farol is up, so the icon stays hidden; nothing
        // happens before the icon exists.
        if (_tray != null) _tray.Visible = _trayWanted && !_farolUp;
    }

    private void ShowTray()
    {
        _trayWanted = true;
        // An existing icon is reused and only its visibility is refreshed.
        if (_tray != null)
        {
            UpdateTray();
            return;
        }
        // The icon is read from the embedded resource at the system small-icon size; the stream is
        // disposed when the method returns.
        using var stream = GetResourceStream(new Uri("pack://application:,,,/Estaleiro.ico")).Stream;
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize),
            Text = "Estaleiro", Visible = !_farolUp
        };
        // A left click reveals the window, while the right-click menu comes from the
        // ContextMenuStrip set below.
        _tray.MouseUp += (_, a) =>
        {
            if (a.Button == System.Windows.Forms.MouseButtons.Left) Reveal(null);
        };
        _tray.ContextMenuStrip = TrayMenu();
    }

    /// <summary>
    /// Mirrors FarolMenu with WinForms items, and each action is queued on the WPF dispatcher; Sair
    /// passes force: false, so busy sessions get a confirmation.
    /// </summary>
    private System.Windows.Forms.ContextMenuStrip TrayMenu()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        void Item(string text, Action run)
            => menu.Items.Add(text, null, (_, _) => Dispatcher.BeginInvoke(run));
        Item("Abrir", () => Reveal(null));
        Item("Configurações", () =>
        {
            Reveal(null);
            _main.OpenSettings();
        });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        Item("Sair", () => Quit(force: false));
        return menu;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Both fields can be null: no tray icon exists if the window was never hidden, and no
        // instance exists in a second launch.
        _tray?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }
}
