/*
 * Two small status widgets repaint from values pushed in through Set, and each skips the work when
 * the value repeats. Ring draws a percentage as a dash on a circle over a track, tinted by
 * threshold and eased to its new length. ClaudeBadge swaps one glyph's font, colour and motion for
 * each named state. Both take colours from Ui and stay still when client-area animation is off.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Farol;

sealed class Ring : Grid
{
    readonly Ellipse _arc;
    readonly TextBlock _label;
    readonly double _circ;
    string? _shown;

    public Ring(double size, double thick, double font)
    {
        Width = Height = size;
        // Dash arrays and offsets count in stroke thicknesses, and the stroke centreline has
        // diameter size minus thick: size 40 and thick 4 give π·36/4 ≈ 28.27 units.
        _circ = Math.PI * (size - thick) / thick;

        Children.Add(new Ellipse { Stroke = Ui.Brush("Track"), StrokeThickness = thick });
        // A dash one circle long with a longer gap shows at most one dash, the full offset hides
        // it, and -90° starts it at the top; the brush is its own instance so Tint can animate it.
        _arc = new Ellipse
        {
            StrokeThickness = thick, StrokeDashCap = PenLineCap.Round,
            StrokeDashArray = new DoubleCollection { _circ, _circ + 2 },
            StrokeDashOffset = _circ,
            Stroke = new SolidColorBrush(Ui.Tone("work")),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(-90), Opacity = 0
        };
        Children.Add(_arc);

        _label = new TextBlock { FontSize = font, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("Text"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        Children.Add(_label);
    }

    public void Set(double? pct)
    {
        // Null draws as 0 but reads "--"; both give key "0|work", so switching between them
        // changes only the label.
        double p = Math.Clamp(pct ?? 0, 0, 100);
        _label.Text = pct is null ? "--" : $"{Math.Round(p)}%";
        string k = p >= 85 ? "alert" : p >= 70 ? "wait" : "work";
        string key = $"{p}|{k}";
        if (key == _shown) return;
        _shown = key;

        Ui.Tint((SolidColorBrush)_arc.Stroke, Ui.Tone(k));
        Ui.To(_arc, UIElement.OpacityProperty, p > 0 ? 1 : 0);
        // p = 72 (tone wait) with size 40 and thick 4 gives offset 28.27 × 0.28 ≈ 7.92, so 72% of
        // the circle shows.
        Ui.To(_arc, Shape.StrokeDashOffsetProperty, _circ * (1 - p / 100), 600);
    }
}

sealed class ClaudeBadge : Grid
{
    static readonly string[] Spin = "· ✢ ✳ ✶ ✻ ✽ ✻ ✶ ✳ ✢".Split(' ');
    static readonly FontFamily Symbols = new("Segoe UI Symbol");
    readonly TextBlock _glyph = new() { HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center };
    readonly ScaleTransform _scale = new(1, 1);
    readonly DispatcherTimer _spin = new() { Interval = TimeSpan.FromMilliseconds(150) };
    int _frame;
    public string State { get; private set; } = "";

    public ClaudeBadge()
    {
        Width = Height = 18;
        _glyph.RenderTransform = _scale;
        Children.Add(_glyph);
        // _frame outlives Stop, so the spinner resumes where it left off.
        _spin.Tick += (_, _) => _glyph.Text = Spin[_frame = (_frame + 1) % Spin.Length];
    }

    public void Set(string state)
    {
        if (state == State) return;
        State = state;
        bool motion = SystemParameters.ClientAreaAnimation;
        // Each state starts neutral: passing null detaches the opacity and scale animations so
        // they fall back to their base values, scale 1, and opacity is reset.
        _spin.Stop();
        _glyph.BeginAnimation(UIElement.OpacityProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _glyph.Opacity = 1;
        var icons = (FontFamily)Application.Current.Resources["Icons"];
        switch (state)
        {
            case "working":
                Look(motion ? Spin[_frame] : "✻", Symbols, 16, Ui.Tone("work"));
                if (motion) _spin.Start();
                break;
            case "waiting":
                Look("\uE9CE", icons, 15, Ui.Tone("wait"));
                // Heartbeat: 1.25 at 0.18 s, back to 1 at 0.42 s, held until 1.4 s, then repeated.
                Scale(true, (0, 1), (.18, 1.25), (.42, 1), (1.4, 1));
                break;
            case "done":
                Look("\uEC61", icons, 15, Ui.Tone("done"));
                Scale(false, (0, .5), (.20, 1.2), (.38, 1));
                break;
            case "stale":
                Look("\uE7BA", icons, 15, Ui.Tone("alert"));
                if (motion) _glyph.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, .35, TimeSpan.FromMilliseconds(800))
                        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                break;
            case "offline":
                Look("\uF4A5", icons, 15, ((SolidColorBrush)Ui.Brush("Rest")).Color);
                _glyph.Opacity = 0.35;
                break;
            default:
                Look("\uF4A5", icons, 15, ((SolidColorBrush)Ui.Brush("Rest")).Color);
                break;
        }
    }

    void Look(string text, FontFamily font, double size, Color color)
    {
        _glyph.FontFamily = font;
        _glyph.Text = text;
        _glyph.FontSize = size;
        _glyph.Foreground = new SolidColorBrush(color);
    }

    /// <summary>
    /// One eased keyframe animation built from (seconds, scale) pairs drives both axes so scaling
    /// stays uniform; without motion nothing runs and the reset in Set leaves scale at 1.
    /// </summary>
    void Scale(bool forever, params (double At, double Value)[] keys)
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        var a = new DoubleAnimationUsingKeyFrames
        {
            RepeatBehavior = forever ? RepeatBehavior.Forever : new RepeatBehavior(1)
        };
        foreach (var (at, v) in keys)
            a.KeyFrames.Add(new EasingDoubleKeyFrame(v,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(at)), Ui.Ease));
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
    }
}
