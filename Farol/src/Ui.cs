/*
 * Looks up theme values by resource key and starts short WPF animations that follow the system
 * client-area animation setting. Motion turns any length into zero when that setting is off, so
 * animations still land on their end values, just instantly, and delays are dropped too.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Farol;

static class Ui
{
/// <summary>
/// Frozen easings can be shared by every animation, across threads too.
/// </summary>
public static readonly IEasingFunction Ease = Frozen(new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 4 });
    public static readonly IEasingFunction EaseIn = Frozen(new CubicEase { EasingMode = EasingMode.EaseIn });

    public static Duration Motion(int ms = 160) =>
        TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? ms : 0);

    static IEasingFunction Frozen(EasingFunctionBase e) { e.Freeze(); return e; }
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
    public static Color Color(string key) => (Color)Application.Current.Resources[key];
    /// <summary>
    /// Capitalises the first letter: "work" reads "ToneWork"; an empty name throws.
    /// </summary>
    public static Color Tone(string tone) => Color("Tone" + char.ToUpper(tone[0]) + tone[1..]);
    /// <summary>
    /// Alpha 46 of 255 is about 18% opaque.
    /// </summary>
    public static Color Soft(Color c) => System.Windows.Media.Color.FromArgb(46, c.R, c.G, c.B);

    /// Animatable targets are animated directly.
    public static void To(Animatable target, DependencyProperty prop, double to,
        int ms = 160, int delay = 0, IEasingFunction? ease = null, EventHandler? done = null)
    {
        // A new BeginAnimation replaces the running one from its current animated value, so
        // retargeting mid-flight stays smooth.
        var a = new DoubleAnimation(to, Motion(ms)) { EasingFunction = ease ?? Ease };
        if (delay > 0 && SystemParameters.ClientAreaAnimation) a.BeginTime = TimeSpan.FromMilliseconds(delay);
        if (done is not null) a.Completed += done;
        target.BeginAnimation(prop, a);
    }

    public static void To(UIElement target, DependencyProperty prop, double to,
        int ms = 160, int delay = 0, IEasingFunction? ease = null, EventHandler? done = null)
    {
        var a = new DoubleAnimation(to, Motion(ms)) { EasingFunction = ease ?? Ease };
        if (delay > 0 && SystemParameters.ClientAreaAnimation) a.BeginTime = TimeSpan.FromMilliseconds(delay);
        if (done is not null) a.Completed += done;
        target.BeginAnimation(prop, a);
    }

    /// <summary>
    /// The brush must be unfrozen to be animated.
    /// </summary>
    public static void Tint(SolidColorBrush brush, Color to) =>
        brush.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(to, Motion(280)));

    public static void Pulse(UIElement el, bool on)
    {
        // Clearing first lets opacity return to its base value when turned off, when motion is
        // disabled, or before a restart.
        el.BeginAnimation(UIElement.OpacityProperty, null);
        if (!on || !SystemParameters.ClientAreaAnimation) return;
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, 0.3, TimeSpan.FromMilliseconds(900))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                  EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
    }
}
