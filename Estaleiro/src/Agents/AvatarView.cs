/*
 * Draws an agent's face as vector shapes on a fixed 100 by 100 canvas that is scaled to the
 * largest centred square the element gets. Setting Traits redraws only when the value changes.
 * OnRender derives four colours from the hue and draws the body chosen by Shape, then the blush,
 * eyes, mouth and accessory, so each later layer sits on top of the earlier ones. The static
 * helpers build frozen brushes, pens and geometries anew on each render. A trait value with no
 * matching case uses its switch's default branch; for the accessory that branch draws nothing.
 */
using Estaleiro.Core.Agents;

namespace Estaleiro.Agents;

/// <summary>
/// The pixel avatar of an agent. Mirrors the avatar of web/agentes.js, at vector resolution:
/// the traits value space is 6 shapes x 5 eyes x 5 mouths x 6 accessories.
/// </summary>
internal sealed class AvatarView : System.Windows.FrameworkElement
{
    /// <summary>
    /// With every trait zero, each switch falls to its default branch (no switch has a case 0) and
    /// the hue is 0.
    /// </summary>
    private AvatarTraits _traits = new(0, 0, 0, 0, 0);

    public AvatarTraits Traits
    {
        get => _traits;
        // The inequality check avoids queuing a redraw when the same traits are assigned again.
        set { if (_traits != value) { _traits = value; InvalidateVisual(); } }
    }

    /// <summary>
    /// The result is always square. An infinite width falls back to 40 and an infinite height to
    /// the width; for example, (Infinity, 30) gives w 40, h 30 and a 30 by 30 size.
    /// </summary>
    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
    {
        double w = double.IsInfinity(availableSize.Width) ? 40 : availableSize.Width;
        double h = double.IsInfinity(availableSize.Height) ? w : availableSize.Height;
        double size = Math.Min(w, h);
        return new System.Windows.Size(size, size);
    }

    /// <summary>
    /// Converts HSL to a WPF colour, with h in degrees, s and l in percent and a from 0 to 1.
    /// Traced: Hsl(0, 100, 50) gives q 1 and p 0, so red reads q (255) and green and blue read p
    /// (0), which is pure red.
    /// </summary>
    private static System.Windows.Media.Color Hsl(double h, double s, double l, double a = 1)
    {
        static byte B(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
        // Wraps any hue into 0 to 1: -30 becomes 330/360.
        h = (h % 360 + 360) % 360 / 360;
        s /= 100; l /= 100;
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
        double Chan(double t) { if (t < 0) t += 1; if (t > 1) t -= 1;
            return t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p; }
        return System.Windows.Media.Color.FromArgb(B(a), B(Chan(h + 1.0 / 3)), B(Chan(h)), B(Chan(h - 1.0 / 3)));
    }

    /// <summary>
    /// Freezing makes each brush, pen and geometry unmodifiable, which WPF requires before a
    /// Freezable can be shared across threads.
    /// </summary>
    private static System.Windows.Media.Brush Solid(System.Windows.Media.Color c) { var b = new System.Windows.Media.SolidColorBrush(c); b.Freeze(); return b; }
    private static System.Windows.Media.Pen Line(System.Windows.Media.Color c, double w, bool round = false)
    {
        var p = new System.Windows.Media.Pen(Solid(c), w) { LineJoin = System.Windows.Media.PenLineJoin.Round };
        if (round) p.StartLineCap = p.EndLineCap = System.Windows.Media.PenLineCap.Round;
        p.Freeze(); return p;
    }
    private static System.Windows.Media.Geometry Path(string data) { var g = System.Windows.Media.Geometry.Parse(data); g.Freeze(); return g; }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        // The smaller side bounds the drawing, and a zero-size element returns before anything is
        // pushed.
        double size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        var t = _traits;
        // Keeps negative hues in range: -30 becomes 330.
        int hue = ((t.Hue % 360) + 360) % 360;
        var bodyCol = Hsl(hue, 68, 66);
        var lineCol = Hsl(hue, 42, 28);
        var dark = Hsl(hue, 40, 14);
        // The accent uses the opposite hue: 200 gives 20.
        var accent = Hsl((hue + 180) % 360, 75, 58);
        var white = System.Windows.Media.Colors.White;

        // Centres the square, then scales the drawing so every coordinate below is in 0 to 100
        // units. For an 80 by 60 element, size is 60, the offset is (10, 0) and the scale is 0.6.
        dc.PushTransform(new System.Windows.Media.TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
        dc.PushTransform(new System.Windows.Media.ScaleTransform(size / 100, size / 100));
        // Anything drawn beyond the 100-unit box is cut off, such as the tip at y -2 and the ball
        // at y -3 from accessory 2.
        dc.PushClip(new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 100, 100)));

        var body = Solid(bodyCol); var outline = Line(lineCol, 3);
        switch (t.Shape)
        {
            case 1: dc.DrawRoundedRectangle(body, outline, new System.Windows.Rect(18, 22, 64, 64), 18, 18); break;
            case 2: dc.DrawEllipse(body, outline, new System.Windows.Point(50, 54), 28, 33); break;
            case 3: dc.DrawRoundedRectangle(body, outline, new System.Windows.Rect(12, 28, 76, 58), 29, 29); break;
            case 4: dc.DrawGeometry(body, outline, Path("M50,20 81,37 81,72 50,89 19,72 19,37Z")); break;
            case 5:
                // The ears are drawn before the head circle, so the circle covers their bases.
                dc.DrawGeometry(body, outline, Path("M20 42 L20 12 L45 25 Z M80 42 L80 12 L55 25 Z"));
                dc.DrawEllipse(body, outline, new System.Windows.Point(50, 56), 32, 32);
                break;
            default: dc.DrawEllipse(body, outline, new System.Windows.Point(50, 54), 33, 33); break;
        }
        // The blush is pink at alpha 71 of 255, so the body colour shows through.
        var blush = Solid(System.Windows.Media.Color.FromArgb(71, 255, 107, 139));
        dc.DrawEllipse(blush, null, new System.Windows.Point(29, 64), 5.5, 5.5);
        dc.DrawEllipse(blush, null, new System.Windows.Point(71, 64), 5.5, 5.5);

        DrawEyes(dc, t.Eyes, dark, white);
        DrawMouth(dc, t.Mouth, dark);
        DrawAccessory(dc, t.Accessory, accent, dark, white);

        // These three pops undo the translate, scale and clip pushed above; any push added must
        // get a matching pop.
        dc.Pop(); dc.Pop(); dc.Pop();
    }

    private static void DrawEyes(System.Windows.Media.DrawingContext dc, int kind,
        System.Windows.Media.Color dark, System.Windows.Media.Color white)
    {
        var fill = Solid(dark);
        switch (kind)
        {
            // Large white eyes with dark pupils shifted right and down, plus a small white
            // highlight on each pupil.
            case 1: {
                var stroke = Line(dark, 2.4);
                dc.DrawEllipse(Solid(white), stroke, new System.Windows.Point(37, 50), 8.5, 8.5);
                dc.DrawEllipse(Solid(white), stroke, new System.Windows.Point(63, 50), 8.5, 8.5);
                dc.DrawEllipse(fill, null, new System.Windows.Point(39, 51), 4, 4);
                dc.DrawEllipse(fill, null, new System.Windows.Point(65, 51), 4, 4);
                dc.DrawEllipse(Solid(white), null, new System.Windows.Point(40.5, 49), 1.4, 1.4);
                dc.DrawEllipse(Solid(white), null, new System.Windows.Point(66.5, 49), 1.4, 1.4);
                break;
            }
            case 2: {
                var arc = Line(dark, 3.2, true);
                dc.DrawGeometry(null, arc, Path("M31 53 Q37 44 43 53 M57 53 Q63 44 69 53"));
                break;
            }
            // Each half-disc spans 13 units, exactly twice its 6.5 arc radius, so the arc is a
            // half circle closed by its chord.
            case 3:
                dc.DrawGeometry(fill, null, Path("M30.5 50 A6.5,6.5 0 0 0 43.5,50 Z"));
                dc.DrawGeometry(fill, null, Path("M56.5 50 A6.5,6.5 0 0 0 69.5,50 Z"));
                break;
            // Mismatched eyes: the left one has radius 6.5 and a highlight, and the right one has
            // radius 3.6 and sits one unit lower.
            case 4:
                dc.DrawEllipse(fill, null, new System.Windows.Point(37, 50), 6.5, 6.5);
                dc.DrawEllipse(fill, null, new System.Windows.Point(63, 51), 3.6, 3.6);
                dc.DrawEllipse(Solid(white), null, new System.Windows.Point(38.8, 48), 1.7, 1.7);
                break;
            default:
                dc.DrawEllipse(fill, null, new System.Windows.Point(37, 50), 4.6, 4.6);
                dc.DrawEllipse(fill, null, new System.Windows.Point(63, 50), 4.6, 4.6);
                break;
        }
    }

    private static void DrawMouth(System.Windows.Media.DrawingContext dc, int kind, System.Windows.Media.Color dark)
    {
        var fill = Solid(dark);
        // The round-capped stroke is shared by the three line-drawn mouths (cases 3, 4 and
        // default).
        var stroke = Line(dark, 3.2, true);
        switch (kind)
        {
            case 1:
                // The open mouth is drawn first so the pink tongue drawn after it lies on top.
                dc.DrawGeometry(fill, null, Path("M39 65 Q50 84 61 65 Z"));
                dc.DrawGeometry(Solid(System.Windows.Media.Color.FromRgb(255, 122, 138)), null,
                    Path("M44 74 Q50 79 56 74 Q50 71 44 74Z"));
                break;
            case 2:
                dc.DrawEllipse(fill, null, new System.Windows.Point(50, 71), 4.2, 5.2);
                break;
            case 3:
                dc.DrawGeometry(null, stroke, Path("M42 70 Q53 73 61 64"));
                break;
            case 4:
                dc.DrawGeometry(null, stroke, Path("M39 66 Q44.5 75 50 66 Q55.5 75 61 66"));
                break;
            default:
                dc.DrawGeometry(null, stroke, Path("M39 66 Q50 77 61 66"));
                break;
        }
    }

    private static void DrawAccessory(System.Windows.Media.DrawingContext dc, int kind,
        System.Windows.Media.Color accent, System.Windows.Media.Color dark, System.Windows.Media.Color white)
    {
        var fill = Solid(accent);
        switch (kind)
        {
            // The default branch comes first yet still only matches values not listed, so 0 and
            // unknown values draw no accessory.
            default:
                break;
            case 1: {
                var stroke = Line(dark, 3);
                var glass = Solid(System.Windows.Media.Color.FromArgb(64, 255, 255, 255));
                dc.DrawEllipse(glass, stroke, new System.Windows.Point(37, 50), 10.5, 10.5);
                dc.DrawEllipse(glass, stroke, new System.Windows.Point(63, 50), 10.5, 10.5);
                dc.DrawGeometry(null, stroke, Path("M47.5 49 Q50 46 52.5 49"));
                break;
            }
            case 2:
                // The cone peaks at y -2 and its ball centre at y -3, so both are partly clipped
                // by the canvas box.
                dc.DrawGeometry(fill, Line(dark, 3), Path("M35 27 L50 -2 L65 27 Z"));
                dc.DrawEllipse(Solid(white), Line(dark, 2.5), new System.Windows.Point(50, -3), 4.5, 4.5);
                break;
            case 3:
                dc.DrawGeometry(null, Line(dark, 3, true), Path("M50 22 L50 8"));
                dc.DrawEllipse(fill, Line(dark, 2.5), new System.Windows.Point(50, 6), 5, 5);
                break;
            case 4: {
                var s = Line(dark, 2.6);
                dc.DrawGeometry(fill, s, Path("M72 24 L58 15 L58 33 Z"));
                dc.DrawGeometry(fill, s, Path("M72 24 L86 15 L86 33 Z"));
                dc.DrawEllipse(fill, s, new System.Windows.Point(72, 24), 4.5, 4.5);
                break;
            }
            case 5: {
                // The band arc runs from x 19 to x 81 and is drawn before the earpieces (x 10 to
                // 21 and 79 to 90), so the earpieces cover its ends.
                dc.DrawGeometry(null, Line(dark, 4.5, true), Path("M19 56 A31,34 0 0 1 81,56"));
                var s = Line(dark, 2.6);
                dc.DrawRoundedRectangle(fill, s, new System.Windows.Rect(10, 46, 11, 19), 5, 5);
                dc.DrawRoundedRectangle(fill, s, new System.Windows.Rect(79, 46, 11, 19), 5, 5);
                break;
            }
        }
    }
}
