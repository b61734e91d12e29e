/*
 * Draws a ring gauge: a full track circle, then a clockwise arc from twelve o'clock whose sweep is
 * proportional to Value read as a percentage. Every dependency property is registered with
 * AffectsRender, so changing any of them redraws the ring.
 */
using System.Windows;
using System.Windows.Media;

namespace Estaleiro.Sidebar;

/// <summary>Anel de quota desenhado à mão (sem set de ícones): trilha + arco colorido.</summary>
public sealed class QuotaRing : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(QuotaRing),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RingProperty =
        DependencyProperty.Register(nameof(Ring), typeof(Brush), typeof(QuotaRing),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(QuotaRing),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(QuotaRing),
            new FrameworkPropertyMetadata(3.5, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Percentual consumido, 0..100; NaN não desenha o arco (sem dados).</summary>
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Brush Ring { get => (Brush)GetValue(RingProperty); set => SetValue(RingProperty, value); }
    public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double side = Math.Min(ActualWidth, ActualHeight);
        double thickness = Thickness;
        // The radius keeps the whole stroke inside the smaller side. For example, a 20x24 element
        // with thickness 3.5 gives r = (20 - 3.5) / 2 = 8.25.
        double r = (side - thickness) / 2;
        if (r <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);

        dc.DrawEllipse(null, new Pen(Track, thickness), center, r, r);

        // NaN, zero or negative values leave only the track.
        if (double.IsNaN(Value) || Value <= 0) return;
        var pen = new Pen(Ring, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        double pct = Math.Min(Value, 100);
        // Near 100% the arc's start and end points coincide and the arc segment would collapse, so
        // a full ellipse is drawn instead.
        if (pct >= 99.95) { dc.DrawEllipse(null, pen, center, r, r); return; }

        // The angle is measured clockwise from the top. 25% gives π/2, which puts the end at
        // (center.X + r, center.Y), the rightmost point.
        double angle = pct / 100 * 2 * Math.PI;
        var start = new Point(center.X, center.Y - r);
        var end = new Point(center.X + r * Math.Sin(angle), center.Y - r * Math.Cos(angle));
        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        // The large-arc flag is set past 50%, so the arc sweeps the long way round rather than the
        // short one.
        figure.Segments.Add(new ArcSegment(end, new Size(r, r), 0, pct > 50, SweepDirection.Clockwise, true));
        var geo = new PathGeometry(new[] { figure });
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }
}
