using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Farol;

/// <summary>
/// The base of the bar's panels (Claude, Máquina, Balsa): a borderless glass card beside
/// the bar, with the layered shadow, the blurred backdrop and the short slide in of the
/// sibling apps' flyouts. Subclass XAML holds <c>Frame</c> (Grid) › <c>ShadowStack</c> (Grid)
/// and <c>Glass</c> (Border).
/// </summary>
public class GlassPanel : Window
{
    /// <summary>Room around the glass for the shadow rings (FarolLook.Shadow reaches 14 sideways, 9 up, 21 down).</summary>
    static readonly Thickness ShadowRoom = new(14, 9, 14, 21);
    const double Gap = 8, Radius = 18, GlassWidth = 360;

    Grid _frame = null!;
    Border _glass = null!;
    readonly TranslateTransform _slide = new();
    bool _fading;
    int _fade;

    /// <summary>True from ShowPanel until HidePanel starts; not IsVisible, since Warm shows panels invisibly.</summary>
    public bool IsOpen { get; private set; }

    public GlassPanel()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        SourceInitialized += (_, _) => Native.MakeToolWindow(new WindowInteropHelper(this).Handle);
    }

    /// <summary>Dresses the XAML skeleton; called after InitializeComponent. <paramref name="edges"/> draws the 1-DIP hairline.</summary>
    protected void InitGlass(bool edges)
    {
        _frame = (Grid)FindName("Frame");
        _glass = (Border)FindName("Glass");
        PowerClaude.FarolLook.Shadow((Grid)FindName("ShadowStack"));
        _frame.Margin = ShadowRoom;
        _frame.RenderTransform = _slide;
        _glass.CornerRadius = new CornerRadius(Radius);
        _glass.Width = GlassWidth;
        // Cards slide sideways inside the glass: clip them to its rounded shape.
        _glass.SizeChanged += (_, e) => _glass.Clip = new RectangleGeometry(new Rect(e.NewSize), Radius, Radius);
        if (!edges) return;
        _glass.BorderThickness = new Thickness(1);
        _glass.SetResourceReference(Border.BorderBrushProperty, "PanelEdge");
    }

    /// <summary>
    /// Opens beside the bar (<paramref name="bar"/> and <paramref name="area"/> in DIPs), or only
    /// re-places it when already open.
    /// </summary>
    public void ShowPanel(Rect bar, Rect area, string side, double scale)
    {
        _frame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = _glass.DesiredSize.Width, h = _glass.DesiredSize.Height;
        var (x, y) = side switch
        {
            "left" => (bar.Right + Gap, bar.Top + bar.Height / 2 - h / 2),
            "right" => (bar.Left - Gap - w, bar.Top + bar.Height / 2 - h / 2),
            _ => (bar.Left + bar.Width / 2 - w / 2, bar.Bottom + Gap),
        };
        x = Math.Clamp(x, area.Left + Gap, Math.Max(area.Left + Gap, area.Right - w - Gap));
        y = Math.Clamp(y, area.Top + Gap, Math.Max(area.Top + Gap, area.Bottom - h - Gap));
        Left = x - ShadowRoom.Left;
        Top = y - ShadowRoom.Top;

        if (_fading)
        {
            // Back during the exit fade: it stays where it is, at full opacity.
            _fading = false;
            _frame.BeginAnimation(OpacityProperty, null);
            _frame.Opacity = 1;
            IsOpen = true;
            return;
        }
        if (IsOpen) return;

        if (PowerClaude.FarolLook.Backdrop(new Rect(x, y, w, h), scale) is { } backdrop) _glass.Background = backdrop;
        else _glass.SetResourceReference(Border.BackgroundProperty, "PanelGround");
        Opacity = 1;                     // Warm takes a non-zero opacity as a real show
        Enter(side);
        Show();
        IsOpen = true;
    }

    // Slides 8 DIPs in from the bar's side and fades in, once the first frame is drawn.
    void Enter(string side)
    {
        Rest();
        if (!SystemParameters.ClientAreaAnimation) return;
        var (prop, start) = side switch
        {
            "left" => (TranslateTransform.XProperty, -Gap),
            "right" => (TranslateTransform.XProperty, Gap),
            _ => (TranslateTransform.YProperty, -Gap),
        };
        _slide.SetValue(prop, start);
        _frame.Opacity = 0.01;
        PowerClaude.FarolLook.AfterFirstFrame(() =>
        {
            _slide.BeginAnimation(prop, new DoubleAnimation(0, TimeSpan.FromMilliseconds(240)) { EasingFunction = PowerClaude.FarolLook.Glide });
            _frame.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { EasingFunction = PowerClaude.FarolLook.Glide });
        });
    }

    /// <summary>
    /// Closes the panel: a short fade, or at once with <paramref name="instant"/> (for callers
    /// that put something else on screen right away). Nothing when it is not open.
    /// </summary>
    public void HidePanel(bool instant = false)
    {
        if (!IsOpen)
        {
            if (instant && _fading) Gone();
            return;
        }
        IsOpen = false;
        OnHiding();
        if (instant) { Gone(); return; }
        _fading = true;
        var fade = ++_fade;
        Ui.To(_frame, OpacityProperty, 0, 120, 0, Ui.EaseIn, (_, _) => { if (_fading && fade == _fade) Gone(); });
    }

    /// <summary>Called as the panel starts to hide.</summary>
    protected virtual void OnHiding() { }

    void Gone()
    {
        _fading = false;
        _fade++;
        Hide();
        Rest();
    }

    // At rest: no running animation, full opacity, no slide.
    void Rest()
    {
        _frame.BeginAnimation(OpacityProperty, null);
        _slide.BeginAnimation(TranslateTransform.XProperty, null);
        _slide.BeginAnimation(TranslateTransform.YProperty, null);
        _frame.Opacity = 1;
        _slide.X = _slide.Y = 0;
    }
}
