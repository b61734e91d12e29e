namespace Doca;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using Microsoft.Win32;
using PowerClaude;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using FontFamily = System.Windows.Media.FontFamily;
using Cursor = System.Windows.Forms.Cursor;

/// Tray + flyout + autostart. Single-instance via Mutex nomeado: o segundo processo
/// sinaliza o primeiro para mostrar a sacada e sai.
public partial class App : Application
{
    internal static readonly Store Store = new(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Doca", "config.json"));
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private Mutex? _single;
    private EventWaitHandle? _showSignal;
    private NotifyIcon? _tray;
    private FarolDock? _dock;
    private Flyout? _flyout;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        FarolLook.Follow(this); // antes da janela nascer: nada acende claro e pinta de escuro
        // Mutex ownership decides the first instance. The handle is held in a field for the life
        // of the process so the name stays claimed.
        _single = new Mutex(true, "Doca.SingleInstance", out var isFirst);
        // The named auto-reset event is how a second process reaches this one. Each Set wakes the
        // waiter exactly once.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Doca.Show");
        if (!isFirst)
        {
            // Libera o foco antes de sinalizar, para a instância que já roda poder tomá-lo.
            AllowSetForegroundWindow(-1);
            _showSignal.Set();
            Shutdown();
            return;
        }
        _flyout = new Flyout();
        // Prepared and warmed before any real show, so the first click opens without the
        // first-show cost.
        _flyout.Prepare();
        FarolLook.Warm(_flyout);
        // O segundo processo sinaliza e sai; a sacada abre aqui, na thread da UI.
        ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) => Dispatcher.Invoke(() => _flyout.ShowFlyout()), null, -1, false);
        _tray = new NotifyIcon { Icon = TrayIcon(), Text = "Doca", Visible = true };
        // Primário abre a sacada; secundário mostra o menu.
        _tray.MouseUp += (_, m) => { if (m.Button == MouseButtons.Left) _flyout.Toggle(); else if (m.Button == MouseButtons.Right) ShowTrayMenu(); };
        // While the dock is visible the tray icon is hidden. When the dock goes away, the flyout
        // drops its anchor so it opens in the normal place again.
        _dock = new FarolDock("Doca", visible => { _tray.Visible = visible; if (visible) _flyout!.DockAnchor = null; }, anchor => { _flyout!.DockAnchor = anchor; _flyout.Toggle(); }, anchor => ShowTrayMenu(anchor));
        if (!Store.Read().Initialized)
        {
            Autostart = true; // primeira execução já marca o autostart
            Store.Update(c => c.Initialized = true);
        }
        else if (Autostart)
            Autostart = true; // mantém o caminho do exe em dia após update

        // --tray (autostart) fica quieto; o usuário abre com um clique ou pelo atalho.
        if (!e.Args.Contains("--tray")) _flyout.ShowFlyout();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        base.OnExit(e);
    }

    /// Saída pelo menu: esconde o ícone da bandeja antes de encerrar.
    public void Quit()
    {
        if (_tray != null) _tray.Visible = false;
        Shutdown();
    }

    /// Autostart = valor nomeado no Run key; ler do registro evita dessincronizar item do
    /// menu com o estado real.
    public static bool Autostart
    {
        // Only the value's presence counts, not whether its path points at this executable.
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue("Doca") != null;
        }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The path is quoted so spaces in it survive. The --tray argument makes autostart
            // launches stay silent.
            if (value) k.SetValue("Doca", "\"" + Environment.ProcessPath + "\" --tray");
            else k.DeleteValue("Doca", false);
        }
    }

    // ---------------------------------------------------------------------------------
    // Tray

    private static System.Drawing.Icon TrayIcon()
    {
        using var s = GetResourceStream(new Uri("pack://application:,,,/Doca.ico")).Stream;
        return new System.Drawing.Icon(s, SystemInformation.SmallIconSize);
    }

    // Menu da bandeja: até seis locais recentes com suas ações, depois os itens gerais.
    // Com anchor (vindo do dock), o menu é posicionado junto à aba; sem, no cursor.
    private void ShowTrayMenu(FarolDock.Anchor? anchor = null)
    {
        var menu = new ContextMenu();
        var cfg = Store.Read();
        List<KeyValuePair<string, Launch>> recent =
        [
            .. cfg.Out
                .Where(kv => System.IO.Directory.Exists(kv.Key) && Store.IsInsideRoot(kv.Key))
                .OrderByDescending(kv => kv.Value.At)
                .Take(6),
        ];
        if (recent.Count > 0)
        {
            menu.Items.Add(new MenuItem { Header = "Recentes", IsEnabled = false });
            foreach (var (path, _) in recent)
            {
                var (run, debug, _, _) = Scanner.Commands(path, Scanner.Detect(path), cfg);
                MenuItem sub = new()
                {
                    Header = Scanner.DisplayName(path),
                    ToolTip = path,
                    Icon = Glyph("\uE8B7"),
                };
                sub.Items.Add(Act("Abrir no Claude", "\uE756", path, "claude"));
                sub.Items.Add(Act("Abrir no Antigravity", "\uE909", path, "antigravity"));
                if (run != null) sub.Items.Add(Act("Rodar", "\uE768", path, "run"));
                if (debug != null) sub.Items.Add(Act("Debug", "\uEBE8", path, "debug"));
                menu.Items.Add(sub);
            }
            menu.Items.Add(new Separator());
        }
        MenuItem open = new() { Header = "Abrir o Doca", InputGestureText = "Ctrl+Alt+Espaço", Icon = Glyph("\uE8A7") };
        open.Click += (_, _) => _flyout!.ShowFlyout();
        MenuItem add = new() { Header = "Adicionar local…", Icon = Glyph("\uE710") };
        add.Click += (_, _) => { _flyout!.ShowFlyout(); _flyout.AddLocal(); };
        var auto = new MenuItem { Header = "Iniciar com o Windows", IsCheckable = true, IsChecked = Autostart };
        auto.Click += (_, _) => Autostart = auto.IsChecked;
        MenuItem quit = new() { Header = "Sair", Icon = Glyph("\uE8BB") };
        quit.Click += (_, _) => { Quit(); };
        menu.Items.Add(open);
        menu.Items.Add(add);
        menu.Items.Add(auto);
        menu.Items.Add(new Separator());
        menu.Items.Add(quit);

        // The flyout's window handle is used only for its DPI transform. M11 is the device-to-DIP
        // scale; for example, at 150% it is about 0.667.
        var xform = System.Windows.Interop.HwndSource.FromHwnd(_flyout!.Handle)!.CompositionTarget!.TransformFromDevice;
        if (anchor != null)
            FarolDock.PlaceMenu(menu, anchor, xform.M11);
        else
        {
            // WPF posiciona menu em unidades independentes de dispositivo. Transforma a posição.
            var cur = Cursor.Position;
            var wpfPos = xform.Transform(new System.Windows.Point(cur.X, cur.Y));
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
            menu.HorizontalOffset = wpfPos.X;
            menu.VerticalOffset = wpfPos.Y;
        }
        // Traz o menu para o primeiro plano ao abrir.
        menu.Opened += (_, _) =>
        {
            if (PresentationSource.FromVisual(menu) is System.Windows.Interop.HwndSource src)
            {
                // Without foreground focus, a menu opened from the tray may not close when the
                // user clicks elsewhere.
                SetForegroundWindow(src.Handle);
                FarolDock.BringToTop(src.Handle);
            }
        };
        menu.IsOpen = true;
    }

    private MenuItem Act(string label, string glyph, string path, string action)
    {
        MenuItem item = new() { Header = label, Icon = Glyph(glyph) };
        item.Click += (_, _) =>
        {
            // A failed launch opens the flyout to show the error message, since the menu is
            // already gone.
            if (Actions.Launch(Store, path, action) is { } err)
            {
                _flyout!.ShowFlyout();
                _flyout.Status(err, true);
            }
        };
        return item;
    }

    private static TextBlock Glyph(string g) => new()
    {
        Text = g,
        FontFamily = (FontFamily)Current.Resources["Icons"],
        FontSize = 14,
    };
}
