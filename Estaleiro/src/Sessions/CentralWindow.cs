using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Estaleiro.Agents;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Claude;
using Estaleiro.Core.State;
using Estaleiro.Terminal;

namespace Estaleiro.Sessions;

/// <summary>
/// O balão do agente central, mesmo material dos cartões de fundo. Abre e fecha
/// pelo canto de baixo, com a mesma animação no mesmo lugar. O ícone só some
/// quando o agente for apagado.
/// </summary>
internal sealed class CentralWindow : Window
{
    private readonly JsonStore<AppSettings> _settings;
    private readonly ChatView _view = new(true);
    private readonly Window _owner;
    private readonly FrameworkElement? _host;
    private readonly FrameworkElement?[] _anchors;
    private readonly Grid _card = new();
    private readonly ScaleTransform _scale = new(1, 1);
    private bool _discarded;
    private bool _iconWanted;
    private bool _open;
    private bool _collapsing;
    private bool _failing;
    private Mode _mode;
    private int _anim;
    private bool _waitingHost;
    private double _panelW = 400;
    private double _panelH = 600;

    public CentralWindow(Window owner, SessionTab tab, JsonStore<AppSettings> settings, Action openTab,
        string? avatarSeed = null)
    {
        Tab = tab;
        _settings = settings;
        _owner = owner;
        _host = owner.FindName("TerminalHost") as FrameworkElement;
        _anchors = [owner.FindName("MapHost") as FrameworkElement, owner.FindName("AgentsPane") as FrameworkElement, _host];
        Owner = owner;
        Title = "Agente central";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        SourceInitialized += (_, _) => HideFromAltTab();

        var expand = HeaderButton("⤢", "Abrir na aba");
        expand.Click += (_, _) => openTab();
        var close = HeaderButton("–", "Recolher (Esc)");
        close.Margin = new Thickness(4, 0, 0, 0);
        close.Click += (_, _) => HideCentral();
        var title = new TextBlock { Text = "Agente central", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(expand);
        right.Children.Add(close);
        var bar = new DockPanel { Margin = new Thickness(Radius, 8, 10, 8), LastChildFill = true };
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        bar.Children.Add(title);

        var card = new Border { CornerRadius = new CornerRadius(Radius) };
        card.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = Shadow, ShadowDepth = 6, Opacity = 0.35, Direction = 270 };
        card.SetResourceReference(Border.BackgroundProperty, "PopupGround");
        var pane = new Border { CornerRadius = new CornerRadius(Radius), BorderThickness = new Thickness(1) };
        pane.SetResourceReference(Border.BackgroundProperty, "PopupGround");
        pane.SetResourceReference(Border.BorderBrushProperty, "PanelEdge");
        var stack = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        stack.Children.Add(bar);
        stack.Children.Add(_view);
        pane.Child = stack;
        // A borda de baixo do balão fica na linha da ponta; o clip acompanha, pra o corte
        // ser o do cartão e não o do quadro da janela.
        _view.SizeChanged += (_, e) => _view.Clip = new RectangleGeometry(new Rect(0, -Radius, e.NewSize.Width, e.NewSize.Height + Radius), Radius, Radius);

        _card.Margin = new Thickness(Shadow);
        _card.HorizontalAlignment = HorizontalAlignment.Right;
        _card.VerticalAlignment = VerticalAlignment.Bottom;
        _card.Width = _panelW;
        _card.Height = _panelH;
        _card.Visibility = Visibility.Collapsed;
        _card.RenderTransformOrigin = new Point(1, 1);
        _card.RenderTransform = _scale;
        _card.Children.Add(card);
        _card.Children.Add(pane);

        BuildIcon(avatarSeed);

        var root = new Grid();
        root.Children.Add(_card);
        root.Children.Add(_icon);
        Content = root;

        tab.AttachMirror(_view);
        _view.WantTerminal += openTab;
        // O histórico que já está na aba não conta como novidade: o central normalmente nasce com fala sua.
        _unread.Push(tab.ReplaySnapshot(), true);
        tab.ItemsPushed += OnItems;
        tab.PropertyChanged += OnTabChanged;
        UpdateBadge();

        InputBindings.Add(new KeyBinding(new RelayCommand(HideCentral), Key.Escape, ModifierKeys.None));
        // O ícone e o painel seguem o terminal: mover, redimensionar ou esconder a janela
        // ou uma das âncoras refaz a conta.
        _owner.LocationChanged += OwnerMoved;
        owner.SizeChanged += OwnerMoved;
        _owner.StateChanged += OwnerMoved;
        owner.IsVisibleChanged += OwnerVisible;
        foreach (var a in _anchors)
        {
            if (a is null)
                continue;
            a.SizeChanged += OwnerMoved;
            a.IsVisibleChanged += OwnerVisible;
        }
        Closing += OnClosing;
    }

    /// <summary>Ícone de toolwindow: fica fora do alt-tab e da barra de tarefas do Windows.</summary>
    private const int GwlExStyle = -20;

    private const int WsExToolWindow = 0x80;
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    public SessionTab Tab { get; }
    public bool IsOpen => _open;

    private static Button HeaderButton(string text, string tip) => new()
    {
        Content = text,
        ToolTip = tip,
        MinWidth = 30,
        Padding = new Thickness(6, 2, 6, 2),
        FontSize = 15,
    };
    #region icon

    private const double IconSize = 52;
    private const double IconPad = 10; // respiro do quadrado até o canto da tela/barra
    private const double Inset = 10;
    private const double Shadow = 24; // espaço da sombra nos quatro lados do balão
    private const double Radius = 14;
    private const double GrowFrom = 0.3; // o cartão nasce pequeno e cresce até o tamanho dele

    private void BuildIcon(string? avatarSeed)
    {
        _icon.Width = IconSize;
        _icon.Height = IconSize;
        _icon.Margin = new Thickness(IconPad);
        _icon.HorizontalAlignment = HorizontalAlignment.Right;
        _icon.VerticalAlignment = VerticalAlignment.Bottom;
        _icon.Cursor = Cursors.Hand;
        _icon.ToolTip = "Agente central";
        _icon.Visibility = Visibility.Hidden;
        _icon.MouseLeftButtonDown += (_, e) => { e.Handled = true; ShowCentral(); };

        var circle = new Border { CornerRadius = new CornerRadius(26), BorderThickness = new Thickness(1) };
        circle.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 3, Opacity = 0.4, Direction = 270 };
        circle.SetResourceReference(Border.BackgroundProperty, "PopupGround");
        circle.SetResourceReference(Border.BorderBrushProperty, "PanelEdge");
        _icon.Children.Add(circle);

        _ring.Width = _ring.Height = 60; // em volta do círculo, sem encostar
        _ring.StrokeThickness = 2.5;
        _ring.StrokeDashArray = [3.2, 2.2];
        _ring.StrokeDashCap = PenLineCap.Round;
        _ring.RenderTransformOrigin = new Point(0.5, 0.5);
        _ring.RenderTransform = _ringRot;
        _ring.IsHitTestVisible = false;
        _ring.Visibility = Visibility.Hidden;
        _ring.SetResourceReference(Shape.StrokeProperty, "StateWork");
        _icon.Children.Add(_ring);

        var traits = AgentAvatar.For(CentralPersona.Name, avatarSeed);
        _icon.Children.Add(new AvatarView
        {
            Traits = traits,
            Width = 38,
            Height = 38,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        });

        _dot.Width = _dot.Height = 13;
        _dot.StrokeThickness = 2;
        _dot.HorizontalAlignment = HorizontalAlignment.Left;
        _dot.VerticalAlignment = VerticalAlignment.Bottom;
        _dot.Visibility = Visibility.Hidden;
        _dot.IsHitTestVisible = false;
        _dot.SetResourceReference(Shape.FillProperty, "StateWait");
        _dot.SetResourceReference(Shape.StrokeProperty, "PopupGround");
        _icon.Children.Add(_dot);

        _countText.FontSize = 11;
        _countText.FontWeight = FontWeights.Bold;
        _countText.Foreground = Brushes.White;
        _countText.HorizontalAlignment = HorizontalAlignment.Center;
        _countText.VerticalAlignment = VerticalAlignment.Center;
        _count.Child = _countText;
        _count.MinWidth = 19;
        _count.Height = 19;
        _count.CornerRadius = new CornerRadius(9.5);
        _count.Padding = new Thickness(5, 0, 5, 0);
        _count.HorizontalAlignment = HorizontalAlignment.Right;
        _count.VerticalAlignment = VerticalAlignment.Top;
        _count.Margin = new Thickness(0, -6, -6, 0);
        _count.IsHitTestVisible = false;
        _count.Visibility = Visibility.Hidden;
        _count.SetResourceReference(Border.BackgroundProperty, "StateAlert");
        _icon.Children.Add(_count);
    }

    private readonly Grid _icon = new();

    private readonly Border _count = new();

    private readonly TextBlock _countText = new();

    private readonly Ellipse _ring = new();

    private readonly RotateTransform _ringRot = new();

    private readonly Ellipse _dot = new();

    private static bool AnimationsOn => SystemParameters.ClientAreaAnimation;

    #endregion

    #region items
private readonly CentralUnread _unread = new();
    private readonly DateTimeOffset _since = DateTimeOffset.Now.AddSeconds(-2);

    private void OnItems(IReadOnlyList<ChatItem> items)
    {
        if (_discarded)
            return;
        // O que é anterior à escuta entra como histórico; só o resto conta como novidade.
        var historico = items.Where(i => i.At < _since).ToList();
        if (historico.Count > 0)
            _unread.Push(historico, true);
        var novidade = historico.Count == 0 ? items : items.Where(i => !historico.Contains(i)).ToList();
        if (novidade.Count > 0)
            _unread.Push(novidade, false);
        UpdateBadge();
    }

    private void OnTabChanged(object? sender, PropertyChangedEventArgs e)
    {
        UpdateBadge();
    }

    private void UpdateBadge()
    {
        if (_discarded)
            return;
        var label = _unread.Label;
        _countText.Text = label;
        _count.Visibility = label.Length == 0 ? Visibility.Hidden : Visibility.Visible;
        var kind = CentralBadge.Of(Tab.Status, Tab.Reason, Tab.Alive);
        _dot.Visibility = kind == CentralBadgeKind.EsperaVoce ? Visibility.Visible : Visibility.Hidden;
        _ring.Visibility = kind == CentralBadgeKind.Trabalhando ? Visibility.Visible : Visibility.Hidden;
        _ringRot.BeginAnimation(RotateTransform.AngleProperty, null);
        if (kind == CentralBadgeKind.Trabalhando && AnimationsOn)
        {
            var spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(3)))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            _ringRot.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
    }
    #endregion

    #region open / close

    public void ShowIcon()
    {
        if (_discarded)
            return;
        _iconWanted = true;
        Sync(animate: false);
    }

    public void ShowCentral()
    {
        if (_discarded)
            return;
        var animate = !_open || _collapsing || _mode != Mode.Panel;
        _iconWanted = true;
        _open = true;
        _unread.Opened();
        UpdateBadge();
        Tab.SetMirrorShown(_view, true);
        _settings.Update(s => s.CentralAberto = true);
        Sync(animate);
        // Só depois de a janela mostrar e ainda aberto: a view sobe fora do caminho de abrir.
        if (_open)
            StartViewAsync();
    }

    private void FailOpen(Exception e)
    {
        // A falha não some: vai pro log de erros e o quadro avisa na barra.
        Errors.Log("painel do central", e);
        _open = false;
        _collapsing = false;
        _anim++;
        _unread.SetOpen(false);
        try
        {
            Tab.SetMirrorShown(_view, false);
        }
        catch (Exception ex) { Errors.Log("painel do central", ex); }
        try
        {
            _settings.Update(s => s.CentralAberto = false);
        }
        catch (Exception ex) { Errors.Log("painel do central", ex); }
        _failing = true;
        try
        {
            Sync(animate: false);
        }
        catch (Exception ex) { Errors.Log("painel do central", ex); }
        finally { _failing = false; }

        (_owner as MainWindow)?.ShowBarNotice("Não deu para abrir o painel do central: veja o log de erros do Estaleiro.");
    }

    /// <summary>Sobe a view fora do caminho de abrir: só roda depois de a janela estar visível, e, se subir, toma o foco.</summary>
    private async Task StartViewAsync()
    {
        try
        {
            await _view.EnsureAsync();
            if (IsVisible && _open)
            {
                if (!IsActive)
                    Activate();
                _view.Focus();
            }
        }
        catch (Exception e)
        {
            Errors.Log("painel do central", e);
            if (_open)
                FailOpen(e);
        }
    }

    public void HideCentral()
    {
        if (_discarded || !_open)
            return;
        _open = false;
        _unread.SetOpen(false);
        UpdateBadge();
        Tab.SetMirrorShown(_view, false);
        _settings.Update(s => s.CentralAberto = false);
        Sync(animate: true);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_discarded)
            return;
        e.Cancel = true; // fechar o balão é fechar o cartão, não o que está dentro
        HideCentral();
    }

    public void Discard()
    {
        if (_discarded)
            return;
        _discarded = true;
        _anim++; // invalida o Completed de um Collapse em curso
        _owner.LocationChanged -= OwnerMoved;
        _owner.SizeChanged -= OwnerMoved;
        _owner.StateChanged -= OwnerMoved;
        _owner.IsVisibleChanged -= OwnerVisible;
        foreach (var a in _anchors)
        {
            if (a is null)
                continue;
            a.SizeChanged -= OwnerMoved;
            a.IsVisibleChanged -= OwnerVisible;
        }
        if (_host is not null)
            _host.Loaded -= HostLoaded;
        _waitingHost = false;
        Tab.ItemsPushed -= OnItems;
        Tab.PropertyChanged -= OnTabChanged;
        _ringRot.BeginAnimation(RotateTransform.AngleProperty, null);
        Tab.DetachMirror(_view);
        try { _view.Close(); } catch (InvalidOperationException) { }
        Close();
    }

    public void Restyle()
    {
        // Os recursos dos cartões são referências dinâmicas e trocam sozinhos.
    }


    #endregion
    #region geometry

    /// <summary>Tira a janela do alt-tab (estilo WS_EX_TOOLWINDOW).</summary>
    private void HideFromAltTab()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == nint.Zero)
            return;
        SetWindowLong(hwnd, GwlExStyle, GetWindowLong(hwnd, GwlExStyle) | WsExToolWindow);
    }

    private void OwnerMoved(object? sender, EventArgs e) => Sync(animate: false);

    private void OwnerVisible(object? sender, DependencyPropertyChangedEventArgs e) => Sync(animate: false);

    private void HostLoaded(object? sender, RoutedEventArgs e)
    {
        _host!.Loaded -= HostLoaded;
        _waitingHost = false;
        Sync(_open);
    }

    private void Sync(bool animate)
    {
        if (_discarded)
            return;
        var visible = _owner.IsVisible && _owner.WindowState != WindowState.Minimized;
        var wanted = _iconWanted || _open;
        var size = wanted && visible ? Measure() : null;
        if (size is not { } m)
        {
            // Sem medida (o terminal ainda não carregou, por exemplo): espera o primeiro layout.
            if (wanted && visible)
            {
                var host = _host;
                if (host is not null && !host.IsLoaded && !_waitingHost)
                {
                    _waitingHost = true;
                    _host!.Loaded += HostLoaded;
                }
            }

            if (IsVisible)
            {
                _anim++;
                _collapsing = false;
                Hide();
            }

            _mode = Mode.None;
            return;
        }

        _panelW = m.PanelW;
        _panelH = m.PanelH;
        if (_card.Width != _panelW)
            _card.Width = _panelW;
        if (_card.Height != _panelH)
            _card.Height = _panelH;

        if (_open)
        {
            var first = _mode != Mode.Panel || _collapsing;
            _mode = Mode.Panel;
            _collapsing = false;
            // A janela cabe no cartão + a volta da sombra dos quatro lados, e anda
            // (LocationChanged) junto com o terminal.
            Layout(m.Area, _panelW + 2 * Shadow, _panelH + 2 * Shadow, Shadow);
            if (!first)
                return; // andar ou redimensionar com o balão já aberto não reanima
            _icon.Visibility = Visibility.Hidden;
            _card.Visibility = Visibility.Visible;
            if (!ShowWindow())
                return;
            if (animate && AnimationsOn)
                Expand();
            else
            {
                _anim++;
                Rest();
            }
        }
        else if (_collapsing)
            // Anda/redimensiona durante a animação: acompanha, sem reiniciar a curva.
            Layout(m.Area, _panelW + 2 * Shadow, _panelH + 2 * Shadow, Shadow);
        else if (_mode == Mode.Panel && IsVisible && animate && AnimationsOn)
            Collapse();
        else
        {
            _mode = Mode.Icon;
            _anim++;
            Rest();
            _card.Visibility = Visibility.Collapsed;
            _icon.Visibility = Visibility.Visible;
            Layout(m.Area, IconSize + 2 * IconPad, IconSize + 2 * IconPad, IconPad);
            ShowWindow();
        }
    }

    private bool ShowWindow()
    {
        if (IsVisible)
            return true;
        try
        {
            // Fechar o balão abre a janela ligeira, só pra animar: sem roubar o foco.
            ShowActivated = _open;
            Show();
            return true;
        }
        catch (Exception e)
        {
            // Se mostrar falhar, o balão não abre, mas o app não cai.
            if (!_failing)
            {
                FailOpen(e);
                return false;
            }
            // Já é o caminho do erro: desiste do ícone e zera o modo pra não tentar mais.
            Errors.Log("painel do central", e);
            _iconWanted = false;
            _mode = Mode.None;
            return false;
        }
    }

    private void Layout(Rect area, double width, double height, double pad)
    {
        Width = width;
        Height = height;
        Left = area.Right - Inset + pad - width;
        Top = area.Bottom - Inset + pad - height;
    }

    private void Rest()
    {
        _card.BeginAnimation(OpacityProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _card.Opacity = 1;
        _scale.ScaleX = _scale.ScaleY = 1;
    }

    // Uma só duração pros dois, e a borda de baixo parada num mesmo ponto: abrir
    // e fechar têm de parecer a mesma animação no mesmo lugar, de partida e de
    // chegada. Quem chega de fora cresce, quem volta encolhe.
    private static readonly Duration AnimTime = new(TimeSpan.FromMilliseconds(200));

    private void Expand()
    {
        _anim++;
        var ease = new CubicEase
        {
            EasingMode = EasingMode.EaseOut,
        };
        _card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, AnimTime) { EasingFunction = ease });
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(GrowFrom, 1, AnimTime) { EasingFunction = ease });
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(GrowFrom, 1, AnimTime) { EasingFunction = ease });
    }

    private void Collapse()
    {
        var version = ++_anim;
        _collapsing = true;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        var fade = new DoubleAnimation(1, 0, AnimTime) { EasingFunction = ease };
        fade.Completed += (_, _) =>
        {
            if (version != _anim || _discarded)
                return;
            _collapsing = false;
            Sync(animate: false);
        };
        _card.BeginAnimation(OpacityProperty, fade);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, GrowFrom, AnimTime) { EasingFunction = ease });
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, GrowFrom, AnimTime) { EasingFunction = ease });
    }

    /// <summary>
    /// Região da âncora e tamanho útil do cartão. Das três âncoras, a região é a do
    /// mapa, senão a do painel de agentes, senão a do terminal. O tamanho sai do painel
    /// de agentes (largura de 300 a 400, altura até 600) ou, sem ele, do terminal.
    /// Sem âncora útil, ou com cartão pequeno demais, null.
    /// </summary>
    private Placement? Measure()
    {
        var mapa = RectOf(_anchors[0], 80, 80);
        var painel = RectOf(_anchors[1], 80, 80);
        var host = RectOf(_host, 80, 80);
        var ancora = mapa ?? painel ?? host;
        if (ancora is not { } r)
            return null;
        double w;
        double h;
        if (painel is { } p)
        {
            // O balão segue o tamanho do painel, com folga, e no máximo 400 × 600.
            w = Math.Clamp(p.Width - 16, 300, 400);
            h = Math.Min(600, p.Height - 16);
        }
        else if (host is { } t)
        {
            w = Math.Min(400, t.Width - 20);
            h = Math.Min(600, t.Height - 20);
        }
        else
            return null;
        // Cartão pequeno demais não merece ser mostrado nem animado: descarta a medição.
        if (w < 60 || h < 60)
            return null;
        return new Placement(r, w, h);
    }

    /// <summary>Onde desenhar e com qual quadrado: a região visível e o tamanho do cartão.</summary>
    private readonly record struct Placement(Rect Area, double PanelW, double PanelH);

    /// <summary>Retângulo na tela em DIPs, ou null sem medida útil.</summary>
    private static Rect? RectOf(FrameworkElement? e, double minW, double minH)
    {
        if (e is null || !e.IsLoaded || !e.IsVisible || PresentationSource.FromVisual(e) is not { } source)
            return null;
        var m = source.CompositionTarget.TransformFromDevice;
        var a = m.Transform(e.PointToScreen(new Point(0, 0)));
        var b = m.Transform(e.PointToScreen(new Point(e.ActualWidth, e.ActualHeight)));
        var r = new Rect(a, b);
        return r.IsEmpty || r.Width < minW || r.Height < minH ? null : r;
    }

    private enum Mode
    {
        None,
        Icon,
        Panel,
    }
    #endregion

}
