/*
 * Shows a small tab docked to the top, left or right edge of one monitor. The tab holds indicators
 * for Claude sessions, sibling apps, Balsa peers, machine usage and a pending update. Timers drive
 * everything: a 1 s tick samples the machine, an 800 ms poll reads Claudash, and show, hide and
 * auto timers open hover panels and slide the tab away. Dragging moves the tab between edges and
 * monitors, saves the position to App.Config, and then calls Dock to reserve work area through
 * AppBar. Dock and the icon loading wait for Setup, which runs once the window handle exists.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Farol;

public partial class Bar : Window
{
    /// <summary>
    /// Off fades the lamp out; the other three states pick the lamp's colour.
    /// </summary>
    private enum Lamp { Off, Green, Amber, Red }
    /// <summary>
    /// Every state other than Green and Amber maps to "LampRed", Off included. Show sets a Fill
    /// only for states other than Off.
    /// </summary>
    private static Brush LampBrush(Lamp l) => Ui.Brush(l switch
    {
        Lamp.Green => "LampGreen",
        Lamp.Amber => "LampAmber",
        _ => "LampRed",
    });

    /// <summary>
    /// Value and Lamp are null for items built without them. Light and Gauge dereference Lamp with
    /// `!`, so they must only receive indicators created with a lamp.
    /// </summary>
    private sealed record Indicator(BarItem Item, StackPanel Body, FrameworkElement Icon, TextBlock? Value, Ellipse? Lamp);

    // ---------- geometria ----------
    private readonly Tray _tray = new();
    private readonly Gauges _gauges = new();
    private readonly BalsaPanel _balsaPanel = new();
    private readonly Machine _machine = new();
    /// <summary>
    /// Each second this re-raises the window unless a full-screen app is active, then samples the
    /// machine.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Every fourth successful Claudash read also refreshes the PC list.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(800) };
    /// <summary>
    /// Hover delay before the Claude tray or the gauges panel opens under the cursor.
    /// </summary>
    private readonly DispatcherTimer _showTimer = new() { Interval = TimeSpan.FromMilliseconds(ShowMs) };
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromMilliseconds(HideMs) };
    /// <summary>
    /// Closes a tray that opened on its own because of an event, unless the mouse is over the bar
    /// or the tray.
    /// </summary>
    private readonly DispatcherTimer _autoTimer = new() { Interval = TimeSpan.FromMilliseconds(AutoMs) };
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Radius rounds the tab corners. Peek is how many DIPs stay visible when the tab is retracted.
    /// Thick is the row height on the top edge.
    /// </summary>
    private const double Radius = 8, Peek = 3, Thick = 30;

    // Altura do cursor na área livre do monitor: aí ele pega a barra e a trava.
    // O corte sobe e desce bem afastados de um toque no meio do caminho.
    private const double TopIn = 90, TopOut = 170;
    private const int ShowMs = 120, HideMs = 450, AutoMs = 8000;

    // Um acionador de cada coisa que a barra mostra.
    private readonly Dictionary<Ellipse, Lamp> _lamps = [];
    /// <summary>
    /// Counts consecutive samples at or above the gauge's limit; any sample below the limit resets
    /// it to 0.
    /// </summary>
    private readonly Dictionary<Ellipse, int> _high = [];
    /// <summary>
    /// Set once the user has hovered or opened the tray after a "done"; ShowClaude then shows idle
    /// instead.
    /// </summary>
    private bool _doneSeen;
    private readonly List<Indicator> _all = [];
    private readonly List<Border> _dividers = [];
    private readonly List<Border> _buttons = [];

    private readonly Indicator _claude;
    private readonly Indicator _cais;
    private readonly Indicator _doca;
    private readonly Indicator _estaleiro;
    private readonly Indicator _balsa;
    private readonly Indicator _cpu, _ram, _disk, _gpu;
    private readonly Indicator _update;
    /// <summary>
    /// Keyed by app name. The keys are passed to Siblings and used by Menu to find the item to
    /// anchor on.
    /// </summary>
    private readonly Dictionary<string, Indicator> _siblings;
    private readonly ClaudeBadge _badge = new();
    /// <summary>
    /// Wraps all four metrics in one item, so hover, click and the accessible name cover the whole
    /// group.
    /// </summary>
    private readonly BarItem _metrics = new() { CornerRadius = new(5) };
    private readonly StackPanel _metricRow = new();

    // Monitor, dock e recolhimento.
    private string _dockKey = "";
    private string _side = "top";
    /// <summary>
    /// Fraction from 0 to 1 along the edge where the tab's centre sits.
    /// </summary>
    private double _pos = 0.5;
    private Forms.Screen _screen = Forms.Screen.PrimaryScreen;
    /// <summary>
    /// True until LampTest settles. While true, Light records states but does not animate them.
    /// </summary>
    private bool _lampTest = true;
    private bool _retracted, _fullscreen;
    /// <summary>
    /// Reserved band in device pixels, or null while nothing is reserved.
    /// </summary>
    private AppBar.RECT? _band;
    private IntPtr _hwnd;

    // ---------- indicadores ----------
    private Indicator Metric(string glyph)
    {
        var icon = new TextBlock { Text = glyph, FontFamily = (FontFamily)Application.Current.Resources["Icons"], FontSize = 15 };
        var value = new TextBlock();
        // The lamp starts invisible and ignores hit testing, so clicks reach the item behind it.
        var lamp = new Ellipse { Width = 6, Height = 6, Opacity = 0, IsHitTestVisible = false };
        return Make(icon, value, lamp);
    }

    private static Indicator AppIcon(string app, Ellipse? lamp = null)
    {
        // Ícones do tamanho natural vêm como bilinear e viram borrão.
        var icon = new Image { Width = 16, Height = 16 };
        // The requested mode keeps the scaled bitmap sharp instead of blurring it.
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        var ind = Make(icon, null, lamp);
        AutomationProperties.SetName(ind.Item, app);
        return ind;
    }

    private static readonly Brush Lit = Ui.Brush("Lit"), Rest = Ui.Brush("Rest");
    /// <summary>
    /// The body stacks the icon and an optional value. The grid overlays the lamp on the body, so
    /// ApplySide can place the lamp with alignment and negative margins without moving the icon.
    /// </summary>
    private static Indicator Make(FrameworkElement icon, TextBlock? value, Ellipse? lamp)
    {
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var body = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(icon);
        if (value is not null) body.Children.Add(value);
        var grid = new Grid();
        grid.Children.Add(body);
        if (lamp is not null) grid.Children.Add(lamp);
        var item = new BarItem { CornerRadius = new(5) };
        item.Child = grid;
        return new(item, body, icon, value, lamp);
    }

    private void Add(Indicator ind)
    {
        // Being in _all is what makes ApplySide style the indicator.
        _all.Add(ind);
        Items.Children.Add(ind.Item);
    }

    private void Divider()
    {
        var d = new Border { Background = Ui.Brush("Divider") };
        // ApplyWidgets hides _dividers[^1] together with the metrics, so the divider before the
        // metrics must be the last one created.
        _dividers.Add(d);
        Items.Children.Add(d);
    }

    // ---------- montagem ----------
    public Bar()
    {
        InitializeComponent();

        // The Claude item shows a session count as its value and has no lamp.
        _claude = Make(_badge, new(), null);
        _cais = AppIcon("Cais");
        _doca = AppIcon("Doca");
        _estaleiro = AppIcon("Estaleiro");
        // Estaleiro is still added to _siblings when it is hidden, so it stays wired and can be
        // shown without rebuilding.
        _estaleiro.Item.Visibility = Siblings.Installed("Estaleiro")
            ? Visibility.Visible : Visibility.Collapsed;
        _siblings = new() { ["Cais"] = _cais, ["Doca"] = _doca, ["Estaleiro"] = _estaleiro };
        _balsa = AppIcon("Balsa", new Ellipse { Width = 6, Height = 6, Opacity = 0, IsHitTestVisible = false });
        _cpu = Metric("\uE950"); _ram = Metric("\uE964"); _disk = Metric("\uEDA2"); _gpu = Metric("\uF211");
        // The GPU meter stays collapsed until a sample returns a GPU value.
        _gpu.Item.Visibility = Visibility.Collapsed;
        Add(_claude);
        Divider();
        Add(_cais);
        Add(_doca);
        Add(_estaleiro);
        Add(_balsa);
        Divider();
        // As métricas formam um item só.
        foreach (var m in new[] { _cpu, _ram, _disk, _gpu })
        {
            // The metrics join _all for styling but sit inside _metricRow instead of Items.
            // ApplySide zeroes their margins because the row carries the margin.
            _all.Add(m);
            _metricRow.Children.Add(m.Item);
        }
        _metrics.Child = _metricRow;
        AutomationProperties.SetName(_metrics, "Uso da máquina");
        Items.Children.Add(_metrics);
        _update = Make(new TextBlock
        {
            Text = "\uE896", FontFamily = (FontFamily)Application.Current.Resources["Icons"],
            FontSize = 15, Foreground = Lit,
        }, null, null);
        _update.Item.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(_update.Item, "Atualização disponível");
        Add(_update);

        // Clicking Claude toggles the tray; closing here animates, since HidePanel gets false.
        Wire(_claude.Item, () =>
        {
            if (_tray.IsOpen) _tray.HidePanel(false);
            else OpenTray();
        });
        // Hovering Claude counts as seeing a finished session, which clears the "done" badge.
        _claude.Item.MouseEnter += (_, _) => NoticeDone();
        foreach (var (app, ind) in _siblings)
        {
            Wire(ind.Item, () => ToggleSibling(ind.Item, app));
            // Handling the event and closing the tray at once lets the app's own menu open instead
            // of the bar's.
            ind.Item.MouseRightButtonUp += (_, e) => { e.Handled = true; _tray.HidePanel(true); Menu(app); };
        }
        Wire(_balsa.Item, ToggleBalsa);
        // Losing activation of the Balsa panel counts as the mouse leaving, which may start the
        // hide timer.
        _balsaPanel.Deactivated += (_, _) => Unhovered();
        // Refreshes the peer list immediately instead of waiting for the next fourth poll.
        _balsaPanel.PeersChanged += () => PollPcs();
        Wire(_metrics, ToggleGauges);
        Wire(_update.Item, () => App.OpenSettings("system"));
        Updates.Changed += ShowUpdate;
        _updateTimer.Tick += async (_, _) => await Updates.Check();
        _gauges.TaskManagerClicked += () =>
        {
            _gauges.HidePanel(true);
            Native.Press(0x11, 0x10, 0x1B);     // ctrl+shift+esc
        };

        // A barra é uma aba junto do canto: o mouse indo pra lá é a intenção.
        MouseEnter += (_, _) => Hovered();
        MouseMove  += (_, _) => Hovered();
        MouseLeave += (_, _) => Unhovered();
        // While the mouse is inside a panel, neither the hide timer nor the auto timer may retract
        // the bar.
        foreach (GlassPanel p in new GlassPanel[] { _tray, _gauges })
        {
            p.MouseEnter += (_, _) => { _hideTimer.Stop(); _autoTimer.Stop(); };
            p.MouseLeave += (_, _) => Unhovered();
        }

        // After the hover delay, this opens whichever of Claude or metrics is still under the
        // cursor, and nothing during a drag.
        _showTimer.Tick += (_, _) =>
        {
            _showTimer.Stop();
            if (_drag is not null) return;
            if (_claude.Item.IsMouseOver && !_tray.IsOpen) OpenTray();
            else if (_metrics.IsMouseOver && !_gauges.IsOpen) OpenGauges();
        };
        // Gives up if the cursor is anywhere on the bar or its panels, a drag is in progress, or
        // the context menu is open. Retract applies its own further checks.
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            if (IsMouseOver || _tray.IsMouseOver || _gauges.IsMouseOver
                || _drag is not null || ContextMenu.IsOpen) return;
            _tray.HidePanel();
            _gauges.HidePanel();
            Retract();
        };
        // Only the tray is closed here; an open gauges panel makes Retract return early.
        _autoTimer.Tick += (_, _) =>
        {
            _autoTimer.Stop();
            if (IsMouseOver || _tray.IsMouseOver) return;
            _tray.HidePanel();
            Retract();
        };
        // Re-anchors the panel when its size changes, since its position depends on its size.
        _tray.SizeChanged += (_, _) => { if (_tray.IsOpen) OpenTray(); };
        // Re-anchors the panel when its size changes, since its position depends on its size.
        _gauges.SizeChanged += (_, _) => { if (_gauges.IsOpen) _gauges.ShowPanel(BarRect(), WorkArea(), _side, Scale); };

        // ---------- posicionar ----------
        // O arrasto é da barra inteira.
        PreviewMouseLeftButtonDown += Drag_Down;
        PreviewMouseMove += Drag_Move;
        PreviewMouseLeftButtonUp += Drag_Up;
        // Finishes a drag whose capture ended without Drag_Up. Drag_Up clears _drag before
        // releasing capture, so its own release returns early here.
        LostMouseCapture += (_, _) =>
        {
            if (_drag is not { moved: true }) return;
            _drag = null;
            Save();
            Dock();
        };

        // A new size changes the outline and the centred position, and possibly the thickness
        // inside the dock key.
        SizeChanged += (_, _) => { Shape.Data = TabGeometry(); Place(); Dock(); };
        SourceInitialized += (_, _) => Setup();
        // Releases the reserved band and closes the three panel windows, which live apart from the
        // bar.
        Closed += (_, _) => { AppBar.Remove(_hwnd); _tray.Close(); _gauges.Close(); _balsaPanel.Close(); };
        _tick.Tick += (_, _) => { if (!_fullscreen) Native.BringToTop(_hwnd); Tick(); };
        _poll.Tick += async (_, _) => await PollClaude();

        // Restore must run before ApplySide so the saved side drives the first layout.
        Restore();
        ApplySide();
        ApplyWidgets();
    }

    private void Setup()
    {
        _hwnd = new WindowInteropHelper(this).Handle;
        Native.MakeToolWindow(_hwnd);
        // The hook catches work-area changes and AppBar notifications.
        HwndSource.FromHwnd(_hwnd)!.AddHook(WndProc);
        // Registration must happen before Dock can reserve anything; Dock returns early while
        // _hwnd is zero.
        AppBar.New(_hwnd);
        Dock();

        // Mesmo quadro de desenho de ícone que as janelas de cada app usam.
        foreach (var (app, ind) in _siblings)
            ((Image)ind.Icon).Source = Siblings.Icon(app, 16 * Scale);
        ((Image)_balsa.Icon).Source = Siblings.Frame(new Uri("pack://application:,,,/Balsa.ico"), 16 * Scale);

        // While snapshotting, only the static bar is shown: no server, timers or polling.
        if (App.Snapshotting) return;
        Task.Run(Claudash.EnsureServer);
        PowerClaude.FarolLook.Warm(_tray);
        PowerClaude.FarolLook.Warm(_gauges);

        // The first Tick's lamp states are only recorded during the test, and LampTest replays
        // them when it settles.
        Tick();
        LampTest();
        _tick.Start();
        _poll.Start();
        _ = PollClaude();
        _ = Updates.Check();
        _updateTimer.Start();
    }

    /// <summary>Mostra ou esconde a indicação de atualização na barra.</summary>
    private void ShowUpdate()
    {
        // Reads the current update state; null hides the icon and its tooltip.
        var p = Updates.Current;
        _update.Item.Visibility = p is null ? Visibility.Collapsed : Visibility.Visible;
        _update.Item.ToolTip = p is null ? null
            : "Atualização para " + string.Join(", ", p.Parts) + ": " + p.Last;
    }

    /// <summary>A disposição da barra: lados, alturas e os cantos da aba.</summary>
    private void ApplySide()
    {
        // Any side other than "top" lays the items out vertically.
        var horizontal = _side == "top";
        Items.Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical;
        Items.Margin = horizontal ? new(11, 0, 11, 0) : new(0, 11, 0, 11);
        Items.Height = horizontal ? Thick : double.NaN;
        _metricRow.Orientation = Items.Orientation;
        var m = horizontal ? new Thickness(1, 4, 1, 4) : new Thickness(4, 1, 4, 1);
        _metrics.Margin = m;

        foreach (var ind in _all)
        {
            ind.Body.Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical;
            // Item enquadra só o conteúdo; sem as margens ele não cobre os dois lados.
            var metric = ind.Lamp is not null;
            // Items with a lamp, Balsa included, get extra right padding on top, and the lamp's
            // −10 right margin pulls it into that padding.
            ind.Item.Padding = horizontal
                ? new(metric ? 8 : 10, 0, metric ? 14 : 10, 0) : new(6, 5, 6, 5);
            // Items inside the metric row touch each other; the row itself carries the margin.
            ind.Item.Margin = ind.Item.Parent == _metricRow ? new(0) : m;
            if (ind.Value is { } v)
            {
                v.FontSize = horizontal ? 13 : 11;
                v.Margin   = horizontal ? new(6, 0, 0, 0) : new(0, 2, 0, 0);
                v.MinWidth = 28;                                   // "99%" não empurra a lâmpada
                v.TextAlignment   = TextAlignment.Center;          // valor que muda não faz o ícone balançar
                v.VerticalAlignment = VerticalAlignment.Center;
            }
            if (ind.Lamp is { } l)
            {
                l.HorizontalAlignment = HorizontalAlignment.Right;
                l.VerticalAlignment = horizontal ? VerticalAlignment.Center : VerticalAlignment.Top;
                l.Margin = horizontal ? new(0, 0, -10, 0) : new(0, -2, -4, 0);
            }
        }
        foreach (var d in _dividers)
        {
            d.Width  = horizontal ? 1 : 18;                        // no lado é um traço um pouco mais longo
            d.Height = horizontal ? 14 : 1;
            d.Margin = horizontal ? new(3, 0, 3, 0) : new(0, 3, 0, 3);
        }
        Shape.Data = TabGeometry();
    }

    /// <summary>A forma da aba ao longo da borda.</summary>
    private Geometry TabGeometry()
    {
        // Traces the outline in u (along the edge) and v (away from the edge), and P maps these to
        // window coordinates. Example with w 200, h 30, r 8 on top: a line from (0,0) to (200,0),
        // arc to (192,8), down to (192,22), arc to (184,30), across to (16,30), arc to (8,22), up
        // to (8,8), arc back to (0,0).
        var w = ActualWidth;
        var h = ActualHeight;
        const double r = Radius;
        // Before the first layout there is no size, so no shape is drawn.
        if (w <= 0 || h <= 0) return Geometry.Empty;
        var horizontal = _side == "top";
        var U = horizontal ? w : h;                            // comprimento ao longo da borda
        var V = horizontal ? h : w;                            // espessura perpendicular
        // On the left, P swaps the axes, which mirrors the path, so both sweeps flip. The right
        // mapping also swaps but negates one axis, which keeps the top's orientation.
        var outer = _side == "left" ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
        var inner = _side == "left" ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
        var ri = new Size(r, r);
        var g = new PathFigure { StartPoint = P(0, 0), IsClosed = true };
        g.Segments.Add(new LineSegment(P(U, 0), true));
        g.Segments.Add(new ArcSegment(P(U - r, r), ri, 0, false, outer, true));
        g.Segments.Add(new LineSegment(P(U - r, V - r), true));
        g.Segments.Add(new ArcSegment(P(U - 2 * r, V), ri, 0, false, inner, true));
        g.Segments.Add(new LineSegment(P(2 * r, V), true));
        g.Segments.Add(new ArcSegment(P(r, V - r), ri, 0, false, inner, true));
        g.Segments.Add(new LineSegment(P(r, r), true));
        g.Segments.Add(new ArcSegment(P(0, 0), ri, 0, false, outer, true));
        var geo = new PathGeometry([g]);
        // Freezing makes the geometry read-only and cheaper to render.
        geo.Freeze();
        return geo;

        Point P(double u, double v) => _side switch
        {
            "left"  => new(v, u),
            "right" => new(w - v, u),
            _       => new(u, v),
        };
    }

    /// <summary>
    /// Device pixels per DIP; it is 1 until the window has a presentation source.
    /// </summary>
    private double Scale => PresentationSource.FromVisual(this)?.CompositionTarget.TransformToDevice.M11 ?? 1;
    private Rect WorkArea()
    {
        var s = Scale;
        // The native work area is in device pixels and is divided by Scale into DIPs.
        var wa = Native.WorkArea(_screen.Bounds);
        return new(wa.Left / s, wa.Top / s, wa.Width / s, wa.Height / s);
    }

    private Rect BarRect() => new(Left, Top, ActualWidth, ActualHeight);

    // ---------- posição ----------
    private void Place()
    {
        var wa = WorkArea();
        var w = ActualWidth;
        var h = ActualHeight;
        var s = Scale;
        if (_side == "top")
        {
            Left = Fit(wa.Left + _pos * wa.Width - w / 2, wa.Left, wa.Right - w);
            Top  = _band is { } b0 ? b0.Top / s : wa.Top;
            return;
        }

        Left = _band is { } b ? (_side == "left" ? b.Left / s : b.Right / s - w)
             : _side == "left" ? wa.Left : wa.Right - w;
        Top  = Fit(wa.Top + _pos * wa.Height - h / 2, wa.Top, wa.Bottom - h);
    }

    /// <summary>
    /// Reserva a área de trabalho na borda escolhida ou separa essa reserva.
    /// A barra continua visível nos dois modos; o recolhimento usa outra lógica.
    /// </summary>
    private void Dock(bool force = false)
    {
        if (_hwnd == IntPtr.Zero || ActualWidth <= 0) return;
        // Thickness is in device pixels and rounded up, so a fractional DPI never reserves less
        // than the tab covers.
        var thick = (int)Math.Ceiling((_side == "top" ? ActualHeight : ActualWidth) * Scale);
        // Enquanto o ocultar está ligado, não mexe na reserva: o Shell redimensiona
        // as janelas maximizadas a cada Registro e elas "grudam" na barra.
        var key = App.Config.AutoHide || App.Config.Reserve == false || _drag is { moved: true }
            ? ""
            : $"{_side}|{_screen.DeviceName}|{thick}";
        // The same key means the same reservation; force re-reserves anyway when the system asks.
        if (key == _dockKey && !force) return;

        // A reserva antiga mora no monitor onde estava: separa lá antes de trocar
        // de borda ou de monitor, ou ela fica sobrando na tela de origem.
        if (key != _dockKey && _dockKey != "")
        {
            // Unregistering and registering again drops the old band on its old monitor or edge
            // before a new one is taken.
            AppBar.Remove(_hwnd);
            AppBar.New(_hwnd);
        }
        _dockKey = key;
        // An empty key leaves _band null, and Place falls back to the work area edge.
        _band = key == "" ? null : AppBar.Reserve(_hwnd, _side, _screen.Bounds, thick);
        Place();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // A área de trabalho mudou fora do controle do app: a barra volta ao lugar.
        if (msg == 0x001A && (int)wParam == 47) Place();      // WM_SETTINGCHANGE / SPI_SETWORKAREA
        if (msg != AppBar.Callback) return IntPtr.Zero;
        // Notification 1 re-reserves the band, but only while one is held.
        if ((int)wParam == 1 && _band is not null) Dock(true);
        if ((int)wParam == 2)
        {
            // Full screen counts only if lParam is nonzero and the foreground window is not the
            // desktop.
            var fs = lParam != IntPtr.Zero
                && Native.ClassOf(Native.GetForegroundWindow()) is not ("WorkerW" or "Progman");
            FullScreen(fs);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Jogo em tela cheia neste monitor: a barra sai de cena.
    /// </summary>
    private void FullScreen(bool on)
    {
        // Repeated notifications with the same value do nothing.
        if (on == _fullscreen) return;
        _fullscreen = on;
        if (on) { _tray.HidePanel(true); _gauges.HidePanel(true); _balsaPanel.HidePanel(true); Hide(); }
        else Show();
    }

    /// <summary>
    /// Recolhe a barra na borda; fica à vista só uma tira da aba.
    /// </summary>
    private void Retract()
    {
        // Retracts only with auto-hide on, and never during a drag or while any panel or the
        // context menu is open.
        if (!App.Config.AutoHide || _retracted || _drag is not null || _tray.IsOpen || _gauges.IsOpen || _balsaPanel.IsOpen || ContextMenu.IsOpen) return;
        // While Cais or Doca has focus, the bar stays out and tries again after the hide delay.
        if (SiblingFocused) { _hideTimer.Start(); return; }
        _retracted = true;
        // Slides back by the thickness minus Peek; a 30-high tab moves −27, leaving 3 visible.
        Slide(-((_side == "top" ? ActualHeight : ActualWidth) - Peek));
    }

    private static bool SiblingFocused
    {
        get
        {
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var pid);
            // Takes the foreground process's file name without its extension, compared against the
            // sibling names.
            var n = System.IO.Path.GetFileNameWithoutExtension(Native.ProcessPath(pid));
            return n is "Cais" or "Doca";
        }
    }

    private void Reveal()
    {
        if (!_retracted) return;
        _retracted = false;
        Slide(0);
    }

    private void Slide(double by)
    {
        // Relies on Root.RenderTransform being a TranslateTransform.
        var t = (TranslateTransform)Root.RenderTransform;
        const int ms = 240, delay = 0;
        // The right side negates the offset, so the tab moves toward its own edge.
        Ui.To(t, TranslateTransform.XProperty, _side switch
        {
            "left" => by,
            "right" => -by,
            _ => 0,
        }, ms, delay, PowerClaude.FarolLook.Glide, null);
        Ui.To(t, TranslateTransform.YProperty,
              _side == "top" ? by : 0, ms, delay, PowerClaude.FarolLook.Glide, null);
    }

    /// <summary>Reserva e recolhimento da barra, conforme a configuração vigente.</summary>
    public void ApplyBehavior()
    {
        Dock();
        // With auto-hide on, the hide timer decides whether to retract now; without it, the tab
        // comes back.
        if (App.Config.AutoHide) _hideTimer.Start();
        else Reveal();
    }

    /// <summary>Mostra ou esconde as métricas da máquina na barra.</summary>
    public void ApplyWidgets()
    {
        var v = App.Config.Widgets ? Visibility.Visible : Visibility.Collapsed;
        // Hiding the metrics also hides the divider in front of them.
        _metrics.Visibility = _dividers[^1].Visibility = v;
        if (v != Visibility.Visible) _gauges.HidePanel(true);
    }

    /// <summary>
    /// If max is below min, because the tab is longer than the area, the result is min.
    /// </summary>
    private static double Fit(double v, double min, double max) => Math.Max(min, Math.Min(v, max));

    private void Restore()
    {
        var c = App.Config;
        // Any unknown side falls back to "top", and the position is clamped to 0–1.
        _side = c.Side is "left" or "right" ? c.Side : "top";
        _pos = Math.Clamp(c.Pos, 0, 1);
        // A saved monitor that no longer exists leaves the primary screen.
        _screen = Forms.Screen.AllScreens.FirstOrDefault(x => x.DeviceName == c.Screen) ?? _screen;
    }

    private void Save()
    {
        App.Config.Side = _side;
        App.Config.Pos = Math.Round(_pos, 4);
        App.Config.Screen = _screen.DeviceName;
        App.Save();
    }

    // ---------- arrastar ----------
    private (System.Drawing.Point start, bool moved)? _drag;

    /// <summary>
    /// Records the start in screen pixels. moved stays false until the cursor travels far enough to
    /// count as a drag.
    /// </summary>
    private void Drag_Down(object sender, MouseButtonEventArgs e) =>
        _drag = (Forms.Cursor.Position, false);

    private void Drag_Move(object sender, MouseEventArgs e)
    {
        if (_drag is not { } d || e.LeftButton != MouseButtonState.Pressed) return;
        var cur = Forms.Cursor.Position;
        if (!d.moved)
        {
            // Under 6 pixels of combined X and Y travel it is still a click.
            if (Math.Abs(cur.X - d.start.X) + Math.Abs(cur.Y - d.start.Y) < 6) return;
            _drag = (d.start, true);
            _showTimer.Stop(); _tray.HidePanel(true); _gauges.HidePanel(true); _balsaPanel.HidePanel(true);
            CaptureMouse();
            // With moved now true, Dock computes an empty key and drops the reservation for the
            // duration of the drag.
            Dock();
        }
        _screen = Forms.Screen.FromPoint(cur);
        var s = Scale;
        var cx = cur.X / s;
        var cy = cur.Y / s;
        var wa = WorkArea();
        var dist = cy - wa.Top;
        // Example: cursor 120 below the work area top. On top it stays top, since 120 < 170. From
        // a side it goes left or right by which half of the monitor the cursor is in.
        var side = dist < TopIn || (_side == "top" && dist < TopOut) ? "top"
            : cx < wa.Left + wa.Width / 2 ? "left" : "right";

        // Along the new edge, for example cx 480 on a 1920-wide area gives _pos 0.25.
        _pos = Math.Clamp((side == "top" ? cx - wa.Left : cy - wa.Top)
            / (side == "top" ? wa.Width : wa.Height), 0, 1);
        if (side != _side) { _side = side; ApplySide(); }
        Place();
    }

    private void Drag_Up(object sender, MouseButtonEventArgs e)
    {
        if (_drag is not { } d) return;
        _drag = null;
        // Returning before setting Handled lets the item's own click run.
        if (!d.moved) return;                    // foi um clique, cada indicador cuida do seu
        ReleaseMouseCapture();
        // Marking the preview handled stops the bubbling MouseLeftButtonUp, so the item under the
        // cursor does not also click.
        e.Handled = true;
        foreach (var b in _buttons) Hover(b);     // o mouse não se mexeu, então nada disparou
        Save();
        Dock();
    }

    /// <summary>O mouse está em cima do ícone de um app — o menu é o dele.</summary>
    private bool OverSibling => _siblings.Values.Any(s => s.Item.IsMouseOver);

    // ---------- interação ----------
    private void Hovered()
    {
        _hideTimer.Stop(); _autoTimer.Stop();
        Reveal();
        // The show timer runs only while hovering Claude or metrics whose panel is closed. It is
        // not restarted on each move, so the delay counts from the first hover.
        if (_drag is null && ((_claude.Item.IsMouseOver && !_tray.IsOpen)
            || (_metrics.IsMouseOver && !_gauges.IsOpen)))
        { if (!_showTimer.IsEnabled) _showTimer.Start(); }
        else _showTimer.Stop();
    }

    private void Unhovered()
    {
        _showTimer.Stop();
        // The hide timer starts only when there is something to close or auto-hide is on.
        if (_tray.IsOpen || _gauges.IsOpen || App.Config.AutoHide) _hideTimer.Start();
    }

    private void OpenTray()
    {
        Reveal();
        _gauges.HidePanel(true);
        _balsaPanel.HidePanel(true);
        // Opening the tray counts as seeing a "done".
        NoticeDone();
        _tray.ShowPanel(BarRect(), WorkArea(), _side, Scale);
    }

    // ---------- Claudash ----------
    private bool _polling;
    private bool _sampling;
    private bool _pollingPcs;
    private int _polls;
    private List<Claudash.Pc>? _pcs;
    private int _ticks;
    /// <summary>
    /// Starts at construction, so the first restart waits 30 s after Setup's own EnsureServer.
    /// </summary>
    private long _ensuredAt = Environment.TickCount64;

    private async Task PollClaude()
    {
        // A read still pending when the next poll fires skips that poll.
        if (_polling) return;
        _polling = true;
        try
        {
            var s = await Claudash.Read();
            // Only successful reads advance the count, so PCs are fetched on reads 0, 4, 8 and so
            // on.
            if (s is not null && _polls++ % 4 == 0) PollPcs();
            // O server pode ter caído: sobe de novo, no máximo a cada 30 s.
            if (s is null && Environment.TickCount64 - _ensuredAt > 30_000)
            {
                _ensuredAt = Environment.TickCount64;
                Task.Run(Claudash.EnsureServer);
            }
            // A non-null result means something happened that should open the tray. PCs are only
            // shown alongside a reading.
            var happened = _tray.Render(s, s is null ? null : _pcs);
            ShowClaude();
            if (s is null) ShowBalsa(null);       // sem leitura, Balsa nem é consultado
            if (happened is not null && _drag is null && !_fullscreen && !_balsaPanel.IsOpen)
            {
                var open = _tray.IsOpen;
                OpenTray();
                // Arms the auto-close only for a tray this call opened, or one already on
                // auto-close. A tray the user opened stays open.
                if (!open || _autoTimer.IsEnabled) { _autoTimer.Stop(); _autoTimer.Start(); }
            }
        }
        finally { _polling = false; }
    }

    /// <summary>
    /// Estado da conta inteira — os outros PCs pareados.
    /// </summary>
    private async Task PollPcs()
    {
        // Calls made while one is running are dropped.
        if (_pollingPcs) return;
        _pollingPcs = true;
        try { _pcs = await Claudash.ReadAll(); ShowBalsa(_pcs); }
        finally { _pollingPcs = false; }
    }

    /// <summary>A lâmpada da aba Balsa: verde com algum PC no ar, amarelo com todos fora.</summary>
    private void ShowBalsa(List<Claudash.Pc>? pcs)
    {
        // Null pcs yields no peers and therefore an Off lamp.
        var peers = pcs?.Where(p => !p.Here).ToList() ?? [];
        var online = peers.Where(p => !p.Offline).Select(p => p.Name).ToList();
        // No peers: Off. At least one online: Green. All offline: Amber.
        Light(_balsa, peers.Count == 0 ? Lamp.Off : online.Count > 0 ? Lamp.Green : Lamp.Amber);
        var tip = pcs is null ? "Balsa"
            : peers.Count == 0 ? "Balsa: nenhum PC pareado"
            : online.Count > 0 ? "Balsa: pareado com " + string.Join(", ", online)
            : "Balsa: " + string.Join(", ", peers.Select(p => p.Name)) + " fora do ar";
        _balsa.Item.ToolTip = tip;
        Describe(_balsa.Item, tip);
    }

    // "done" vale até o mouse passar na aba — o painel trocar de assunto não apaga.
    private string _lastTone = "";

    /// <summary>
    /// O selo do Claude mostra, no tom do painel: ocioso, em curso, esperando você,
    /// concluído, sem sinal, fora do ar.
    /// </summary>
    private void ShowClaude()
    {
        // A fresh transition into "done" makes it visible again, even if an earlier one was seen.
        if (_tray.Tone == "done" && _lastTone != "done") _doneSeen = false;
        _lastTone = _tray.Tone;
        // Offline overrides every tone, and a seen "done" shows as idle.
        var state = !_tray.Online ? "offline" : _tray.Tone switch
        {
            "wait" => "waiting",
            "alert" => "stale",
            "work" => "working",
            "done" when !_doneSeen => "done",
            _ => "idle",
        };
        _badge.Set(state);
        // While offline the count is replaced by a dash.
        _claude.Value!.Text = _tray.Online ? _tray.Count.ToString() : "–";
        _claude.Value.Foreground = state is "idle" or "offline" ? Rest : Lit;
        Describe(_claude.Item, state switch
        {
            "offline" => "Claude: servidor do Claudash fora do ar",
            "waiting" => $"Claude: {_tray.Waiting} aguardando você",
            "stale" => "Claude: sessão sem sinal",
            "working" => "Claude: trabalhando",
            "done" => "Claude: concluiu",
            _ => $"Claude: {_tray.Count} sessões ociosas",
        });
    }

    /// <summary>Encostar no Claude depois de "concluiu" é ter olhado: aí apaga.</summary>
    private void NoticeDone()
    {
        // Only a visible "done" badge changes anything.
        if (_badge.State != "done") return;
        _doneSeen = true;
        ShowClaude();
    }

    /// <summary>Abre ou fecha o Balsa pela barra.</summary>
    private void ToggleBalsa()
    {
        if (_balsaPanel.IsOpen) { _balsaPanel.HidePanel(); return; }
        _showTimer.Stop(); Reveal();
        _tray.HidePanel(true); _gauges.HidePanel(true);
        // The window in front before the bar took focus, handed to the panel.
        var back = Native.GetForegroundWindow();
        // O painel mora no processo do Farol: pra ele pegar foco, o Farol pega
        // antes. Atrás fica o que estava em cima.
        Native.SetForegroundWindow(_hwnd);     // só a chamada do processo em foreground troca foco
        _balsaPanel.Open(BarRect(), WorkArea(), _side, Scale, back);
    }

    private void ToggleSibling(BarItem item, string app)
    {
        _tray.HidePanel(true); _gauges.HidePanel(true); _balsaPanel.HidePanel(true);
        // Closes the bar's panels instantly before the sibling app opens or closes.
        Siblings.Toggle(_hwnd, app, PixelRect(item), _side);
    }

    /// <summary>
    /// The menu is anchored on the app's item in device pixels.
    /// </summary>
    private void Menu(string app) => Siblings.Menu(_hwnd, app, PixelRect(_siblings[app].Item), _side);

    /// <summary>Retângulo do item em pixels reais de tela, pra ancorar o painel.</summary>
    private Rect PixelRect(FrameworkElement item)
    {
        var s = Scale;
        // PointToScreen already returns device pixels, so only the size is scaled.
        var p = item.PointToScreen(new Point(0, 0));
        return new(p.X, p.Y, item.ActualWidth * s, item.ActualHeight * s);
    }

    // ---------- botão da barra ----------
    private void Wire(Border item, Action click)
    {
        // Each item gets its own transparent hover brush, which Hover fades between 0 and 1.
        item.Background = new SolidColorBrush(Ui.Color("Hover")) { Opacity = 0 };
        // Collected so Drag_Up can refresh every hover after a drag, when no enter or leave event
        // fired.
        _buttons.Add(item);
        item.MouseEnter += (_, _) => Hover(item);
        item.MouseLeave += (_, _) => Hover(item);
        item.MouseLeftButtonUp += (_, _) => click();
    }

    private void Hover(Border item) =>
        Ui.To(item.Background, Brush.OpacityProperty, item.IsMouseOver && _drag is not { moved: true } ? 1 : 0, 160, 0);

    /// <summary>A lâmpada de um indicador, e o glifo do topo no mesmo passo.</summary>
    private void Light(Indicator ind, Lamp state)
    {
        // Off dims the glyph and value; any other state makes them bright. This happens before the
        // repeat check, so the tone is applied on every call.
        var tone = state == Lamp.Off ? Rest : Lit;
        if (ind.Icon is TextBlock i) i.Foreground = tone;
        if (ind.Value is { } val) val.Foreground = tone;
        var lamp = ind.Lamp!;
        // An unchanged state skips the animation.
        if (_lamps.TryGetValue(lamp, out var was) && was == state) return;
        _lamps[lamp] = state;
        if (_lampTest) return;              // o teste é o primeiro frame deste passo
        Show(lamp, state, 0);
    }

    private static void Show(Ellipse lamp, Lamp state, int delay)
    {
        // On Off the previous colour is kept, so the fade-out shows the last colour.
        if (state != Lamp.Off) lamp.Fill = LampBrush(state);
        Ui.To(lamp, OpacityProperty, state == Lamp.Off ? 0 : 1, 160, delay);
    }

    /// <summary>Acende todas em ordem e deixa o estado real entrar.</summary>
    private void LampTest()
    {
        // Lights these lamps at once in test colours, then after 600 ms fades each to its recorded
        // state, 40 ms apart: 0, 40, 80, 120, 160.
        var test = new (Indicator ind, Lamp to)[]
        {
            (_balsa, Lamp.Green), (_cpu, Lamp.Amber), (_ram, Lamp.Amber), (_disk, Lamp.Amber), (_gpu, Lamp.Red),
        };
        foreach (var (ind, to) in test)
        {
            ind.Lamp!.Fill = LampBrush(to);
            ind.Lamp.Opacity = 1;                                 // instantâneo: é o gancho do teste
        }
        var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        settle.Tick += (_, _) =>
        {
            settle.Stop();
            _lampTest = false;
            int i = 0;
            foreach (var (ind, _) in test)
                Show(ind.Lamp!, _lamps.GetValueOrDefault(ind.Lamp!), 40 * i++);
            // Auto-hide waits for the test to end before it may retract.
            if (App.Config.AutoHide && !IsMouseOver) _hideTimer.Start();
        };
        settle.Start();
    }

    // ---------- máquina ----------
    private async void Tick()
    {
        // Skipped while the widgets are off, or while a previous sample is still running.
        if (!App.Config.Widgets || _sampling) return;
        _sampling = true;
        // Os processos estão na aba Máquina: com o painel fechado, amostra também de 3 em 3.
        var full = _gauges.IsOpen || _ticks++ % 3 == 0;
        // Sampling runs off the UI thread; the results are read back on it after the await.
        try { await Task.Run(() => _machine.Sample(full)); }
        finally { _sampling = false; }
        Gauge(_cpu, _machine.Cpu, 85, 3, "Processador");
        Gauge(_ram, _machine.Ram, 90, 1, "Memória");
        Gauge(_disk, _machine.DiskMax, 90, 3, "Disco");
        _gpu.Item.Visibility = _machine.Gpu is null ? Visibility.Collapsed : Visibility.Visible;
        Gauge(_gpu, _machine.Gpu, 95, 3, "GPU");
        if (_gauges.IsOpen) _gauges.Render(_machine);
    }

    private void Gauge(Indicator ind, int? pct, int limit, int seconds, string name)
    {
        // A missing value becomes −1 and is shown as "–%".
        ind.Value!.Text = $"{pct ?? -1}%".Replace("-1%", "–%");
        // With limit 85 and 3 seconds, three samples in a row at 85% or more light amber. RAM,
        // with 1, lights on the first high sample. A null pct compares false and resets the count.
        _high[ind.Lamp!] = pct >= limit ? _high.GetValueOrDefault(ind.Lamp!) + 1 : 0;
        // Amber once the run of high samples reaches the required length, else Off.
        Light(ind, _high[ind.Lamp!] >= seconds ? Lamp.Amber : Lamp.Off);
        Describe(ind.Item, $"{name} {ind.Value.Text}");
    }

    private void ToggleGauges()
    {
        if (_gauges.IsOpen) { _gauges.HidePanel(); return; }
        OpenGauges();
    }

    private void OpenGauges()
    {
        _showTimer.Stop(); Reveal();
        _tray.HidePanel(true); _balsaPanel.HidePanel(true);
        // Renders before showing, so the panel opens with current numbers.
        _gauges.Render(_machine);
        _gauges.ShowPanel(BarRect(), WorkArea(), _side, Scale);
    }

    // ---------- menu ----------
    /// <summary>O menu da barra, aberto junto da borda; sobre o ícone de um app, não abre.</summary>
    private void BarMenu_Opening(object sender, ContextMenuEventArgs e)
    {
        // Over an app icon, the app's own menu takes over.
        if (OverSibling) { e.Handled = true; return; }
        _tray.HidePanel(true); _gauges.HidePanel(true); _balsaPanel.HidePanel(true);
        ContextMenuService.SetPlacementTarget(this, this);
        ContextMenuService.SetPlacement(this, _side switch
        {
            "left" => PlacementMode.Right,
            "right" => PlacementMode.Left,
            _ => PlacementMode.Bottom,
        });
        ContextMenuService.SetHorizontalOffset(this, _side == "left" ? 4 : _side == "right" ? -4 : 0);
        ContextMenuService.SetVerticalOffset(this, _side == "top" ? 4 : 0);
        // Bringing the bar to the foreground first lets the menu take focus.
        Native.SetForegroundWindow(_hwnd);
    }

    private void BarMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Raises the menu's own window, which lives in a separate popup source.
        if (PresentationSource.FromVisual((ContextMenu)sender) is HwndSource src)
            Native.BringToTop(src.Handle);
    }

    /// <summary>
    /// Closing the menu may start the hide timer.
    /// </summary>
    private void BarMenu_Closed(object sender, RoutedEventArgs e) => Unhovered();

    private void Settings_Click(object sender, RoutedEventArgs e) => App.OpenSettings();

    /// <summary>
    /// Closing runs the Closed handler, which frees the band and closes the panels.
    /// </summary>
    private void Quit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Texto que o leitor de tela lê no lugar do Segoe MDL2 Assets.</summary>
    private static void Describe(Border item, string name) => AutomationProperties.SetName(item, name);
}
