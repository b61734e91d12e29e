/*
 * Defines the ActorRow record and TypingBubble, a rounded pill of three dots that bob upward in a
 * staggered wave. Each time the bubble's visibility changes, Animate runs; while the bubble is
 * loaded, a change to the system's client-area animation setting also runs it. Animate then either
 * starts a looping vertical animation on each dot's transform or clears it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Estaleiro.Sessions;

// One actor — a full agent or a subagent of one — with its dossier task
// and whether it is acting right now.
public sealed record ActorRow(string Name, string Task, bool Acting,
                              bool IsSubagent);

// Three StateWork dots rising in turn on a small HoverBrush pill —
// an agent typing, read at a glance.
public sealed class TypingBubble : Border
{
    /// <summary>
    /// Rise is also the dot panel's top margin, reserving room inside the pill for the dots to lift
    /// by that amount.
    /// </summary>
    private const double Dot = 4, Gap = 3, Rise = 3;
    private const int FrameRate = 30;
    /// <summary>
    /// Each dot starts Step after the previous one: dot 0 at 0 s, dot 1 at 0.15 s, dot 2 at 0.30 s,
    /// and each repeats every 1.2 s.
    /// </summary>
    private static readonly TimeSpan
        Cycle = TimeSpan.FromSeconds(1.2), Step = TimeSpan.FromSeconds(0.15);
    private readonly TranslateTransform[] _moves = new TranslateTransform[3];

    public TypingBubble()
    {
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(5, 3, 5, 3);
        Margin = new Thickness(6, 0, 0, 0);
        VerticalAlignment = VerticalAlignment.Center;
        SetResourceReference(BackgroundProperty, "HoverBrush");
        IsHitTestVisible = false;
        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, Rise, 0, 0)
        };
        for (var i = 0; i < 3; i++)
        {
            _moves[i] = new TranslateTransform();
            var pip = new Ellipse
            {
                Width = Dot, Height = Dot,
                RenderTransform = _moves[i],
                Margin = new Thickness(i == 0 ? 0 : Gap, 0, 0, 0)
            };
            pip.SetResourceReference(Shape.FillProperty, "StateWork");
            dots.Children.Add(pip);
        }
        Child = dots;
        // Hiding the bubble stops the dots, so no animation runs while it is unseen.
        IsVisibleChanged += (_, _) => Animate(IsVisible);
        // The static event is subscribed only while loaded, so it does not keep an unloaded bubble
        // referenced.
        Loaded += (_, _) =>
            SystemParameters.StaticPropertyChanged += SystemChanged;
        Unloaded += (_, _) =>
            SystemParameters.StaticPropertyChanged -= SystemChanged;
    }

    private void SystemChanged(object? sender,
                               System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
            Dispatcher.BeginInvoke(() => Animate(IsVisible));
    }

    private void Animate(bool on)
    {
        for (var i = 0; i < _moves.Length; i++)
        {
            if (!on || !SystemParameters.ClientAreaAnimation)
            {
                // Passing null removes the animation, so Y returns to its base value 0 and the dot
                // rests flat.
                _moves[i].BeginAnimation(TranslateTransform.YProperty, null);
                continue;
            }
            var wave = new DoubleAnimationUsingKeyFrames
            {
                Duration = Cycle,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromTicks(Step.Ticks * i)
            };
            Timeline.SetDesiredFrameRate(wave, FrameRate);
            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            // Each dot rises by Rise by 0.3 s, is back at 0 by 0.6 s, then holds still until the
            // 1.2 s cycle ends.
            wave.KeyFrames.Add(new EasingDoubleKeyFrame(
                0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            wave.KeyFrames.Add(new EasingDoubleKeyFrame(
                -Rise, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3)), ease));
            wave.KeyFrames.Add(new EasingDoubleKeyFrame(
                0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.6)), ease));
            wave.KeyFrames.Add(new EasingDoubleKeyFrame(
                0, KeyTime.FromTimeSpan(Cycle)));
            _moves[i].BeginAnimation(TranslateTransform.YProperty, wave);
        }
    }
}
