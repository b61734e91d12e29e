namespace Cais;

using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Microsoft.Win32;
using PowerClaude;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Cursor = System.Windows.Forms.Cursor;

/// Tray + flyout + autostart. Single-instance via Mutex nomeado: o segundo processo
/// sinaliza o primeiro para mostrar a sacada e sai.
public partial class App : Application
{
    /// Pasta do Cais em %APPDATA%: config e log de erros.
    public static string Dir { get; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cais");
    internal static readonly Store Store = new(System.IO.Path.Combine(Dir, "config.json"));
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// Versão do EXE: InformationalVersion; sem ela, a AssemblyVersion em três partes; sem nenhuma, 0.0.0.
    public static string Version { get; } = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is { } v && !string.IsNullOrWhiteSpace(v)
        ? v : Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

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
        FarolLook.Follow(this); // antes da janela nascer: o Flyout.xaml lê as chaves do tema
        // Mutex ownership decides the first instance; the field keeps the name claimed.
        _single = new Mutex(true, "Cais.SingleInstance", out var isFirst);
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Cais.Show");
        if (!isFirst)
        {
            // Libera o foco antes de sinalizar, para a instância que já roda poder tomá-lo.
            AllowSetForegroundWindow(-1);
            _showSignal.Set();
            Shutdown();
            return;
        }
        _flyout = new Flyout();
        _flyout.Prepare();
        FarolLook.Warm(_flyout);
        ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) => Dispatcher.Invoke(() => _flyout.ShowFlyout()), null, -1, false);
        // The tray comes before the dock: the FarolDock constructor calls showTray at once.
        _tray = new NotifyIcon { Icon = TrayIcon(), Text = "Cais", Visible = true };
        _tray.MouseUp += (_, m) => { if (m.Button == MouseButtons.Left) _flyout.Toggle(); else if (m.Button == MouseButtons.Right) ShowTrayMenu(); };
        _dock = new FarolDock("Cais", visible => { _tray.Visible = visible; if (visible) _flyout!.DockAnchor = null; }, anchor => { _flyout!.DockAnchor = anchor; _flyout.Toggle(); }, anchor => ShowTrayMenu(anchor));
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

    /// Autostart = valor nomeado no Run key, lido do registro a cada vez.
    public static bool Autostart
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue("Cais") != null;
        }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (value) k.SetValue("Cais", "\"" + Environment.ProcessPath + "\" --tray");
            else k.DeleteValue("Cais", false);
        }
    }

    private static System.Drawing.Icon TrayIcon()
    {
        using var s = GetResourceStream(new Uri("pack://application:,,,/Cais.ico")).Stream;
        return new System.Drawing.Icon(s, SystemInformation.SmallIconSize);
    }

    // Menu da bandeja: os sites no ar, depois os itens gerais. Com anchor (vindo do dock), o
    // menu fica junto à aba; sem (inclusive um "menu" com coordenadas ilegíveis), no cursor.
    private void ShowTrayMenu(FarolDock.Anchor? anchor = null)
    {
        var menu = new ContextMenu();
        if (_flyout!.Last?.Sites is { Count: > 0 } sites)
        {
            foreach (var site in sites)
            {
                MenuItem item = new() { Header = site.Name, ToolTip = site.Url() };
                item.Click += (_, _) => _flyout.Open(site);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
        }
        MenuItem open = new() { Header = "Abrir o Cais", InputGestureText = "Ctrl+Alt+B" };
        open.Click += (_, _) => _flyout.ShowFlyout();
        var auto = new MenuItem { Header = "Iniciar com o Windows", IsCheckable = true, IsChecked = Autostart };
        auto.Click += (_, _) => Autostart = auto.IsChecked;
        MenuItem quit = new() { Header = "Sair do Cais" };
        quit.Click += (_, _) => Quit();
        menu.Items.Add(open);
        menu.Items.Add(auto);
        menu.Items.Add(new Separator());
        menu.Items.Add(quit);

        // M11 is the device-to-DIP scale of the flyout's screen.
        var xform = System.Windows.Interop.HwndSource.FromHwnd(_flyout.Handle)!.CompositionTarget!.TransformFromDevice;
        if (anchor != null)
            FarolDock.PlaceMenu(menu, anchor, xform.M11);
        else
        {
            var cur = Cursor.Position;
            var wpfPos = xform.Transform(new System.Windows.Point(cur.X, cur.Y));
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
            menu.HorizontalOffset = wpfPos.X;
            menu.VerticalOffset = wpfPos.Y;
        }
        menu.Opened += (_, _) =>
        {
            if (PresentationSource.FromVisual(menu) is System.Windows.Interop.HwndSource src)
            {
                // Without foreground focus a tray menu may not close on a click elsewhere.
                SetForegroundWindow(src.Handle);
                FarolDock.BringToTop(src.Handle);
            }
        };
        menu.IsOpen = true;
    }
}
