/*
 * Watches for a separate process that holds the "Farol.SingleInstance" mutex and shows the tray
 * icon only while that process is absent, rechecking every two seconds. It also listens on a named
 * pipe for one-line "toggle" or "menu" commands that carry a pixel rectangle and a side. Those
 * commands reach the callers' callbacks as an Anchor. The static helpers then use that Anchor to
 * place a context menu or a panel window beside the rectangle, clamped to the screen's work area,
 * and to play a slide-and-fade entrance.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Screen = System.Windows.Forms.Screen;

namespace PowerClaude;

sealed class FarolDock
{
    readonly Action<Anchor> _toggle;
    readonly Action<Anchor> _menu;

    public FarolDock(string app, Action<bool> showTray, Action<Anchor> toggle, Action<Anchor> menu)
    {
        _toggle = toggle;
        _menu = menu;

        showTray(!FarolRunning);
        var tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        tick.Tick += (_, _) => showTray(!FarolRunning);
        tick.Start();

        _ = Listen(app + ".Farol");
    }

    /// <summary>
    /// Only probes for the mutex; a handle that is opened is disposed at once, so it is never held.
    /// </summary>
    static bool FarolRunning
    {
        get
        {
            return Mutex.TryOpenExisting("Farol.SingleInstance", out var probe)
                ? Disposes(probe)
                : false;
            static bool Disposes(Mutex m) { m.Dispose(); return true; }
        }
    }

    /// <summary>
    /// Serves one connection per loop pass and reads a single line from it; an IOException waits
    /// 500 ms and retries, while any other exception ends the loop.
    /// </summary>
    async Task Listen(string name)
    {
        for (; ; )
        {
            try
            {
                // The instance limit of 1 means the next client can connect only after this server
                // is disposed at the end of the pass.
                await using var server = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                var reader = new StreamReader(server);
                var line = await reader.ReadLineAsync();
                if (line is not null) Handle(line);
            }
            catch (IOException)
            {
                await Task.Delay(500);
            }
        }
    }

    /// <summary>
    /// Expects "verb left top right bottom side" with invariant-culture numbers, e.g. "toggle 100
    /// 900 140 940 bottom" gives Rect(100,900,40,40) on side "bottom"; "toggle" is ignored unless
    /// all four numbers parse.
    /// </summary>
    void Handle(string line)
    {
        var parts = line.Split(' ');
        Anchor? anchor = null;
        if (parts.Length == 6
            && double.TryParse(parts[1], CultureInfo.InvariantCulture, out var left)
            && double.TryParse(parts[2], CultureInfo.InvariantCulture, out var top)
            && double.TryParse(parts[3], CultureInfo.InvariantCulture, out var right)
            && double.TryParse(parts[4], CultureInfo.InvariantCulture, out var bottom)) anchor = new Anchor(new Rect(left, top, right - left, bottom - top), parts[5]);
        if (parts[0] == "menu") _menu(anchor!);
        else if (parts[0] == "toggle" && anchor is not null) _toggle(anchor);
    }

    public static void PlaceMenu(ContextMenu menu, Anchor a, double dipPerPixel)
    {
        // Converts device pixels to DIPs by multiplying, whereas Place divides by a pixels-per-DIP
        // scale.
        var cell = new Rect(a.Pixels.X * dipPerPixel, a.Pixels.Y * dipPerPixel, a.Pixels.Width * dipPerPixel, a.Pixels.Height * dipPerPixel);
        menu.Placement = PlacementMode.AbsolutePoint;
        (menu.HorizontalOffset, menu.VerticalOffset) = a.Side switch
        {
            "left" => (cell.Right + 4, cell.Top),
            "right" => (cell.Left - 4, cell.Top),
            _ => (cell.Left, cell.Bottom + 4),
        };
        // The menu's width is unknown until it opens, so for "right" it is shifted left by
        // ActualWidth once it is shown.
        if (a.Side == "right") menu.Opened += (_, _) => menu.HorizontalOffset = cell.Left - 4 - menu.ActualWidth;

        menu.Opened += (_, _) => menu.Focus();
    }

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Makes the window topmost without moving, resizing or activating it.
    /// </summary>
    public static void BringToTop(nint hWnd) => SetWindowPos(hWnd, -1, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);


    /// <summary>
    /// The frame's top-left corner is placed at the computed point, so the window is offset by the
    /// frame margins. Without an anchor, the panel sits 12 DIPs in from the bottom-right corner of
    /// the primary work area.
    /// </summary>
    public static void PlacePanel(Window w, FrameworkElement frame, Border glass, Anchor? anchor, double height, bool glaze = false, bool sizeWindow = false)
    {
        var m = frame.Margin;
        // The window follows its content's height from then on, capped by MaxHeight.
        if (sizeWindow) w.SizeToContent = SizeToContent.Height;
        var width = w.Width - m.Left - m.Right;
        // Falls back to a scale of 1.0 while the window has no presentation source yet.
        var scale = PresentationSource.FromVisual(w)?.CompositionTarget.TransformToDevice.M11 ?? 1.0;
        var work = SystemParameters.WorkArea;
        var p = anchor is not null ? Place(anchor, width, height, scale) : new Point(work.Right - width - 12, work.Bottom - height - 12);
        if (glaze)
        {
            // When no backdrop brush is available, the background uses the "PanelGround" resource
            // instead.
            if (FarolLook.Backdrop(new Rect(p, new Size(width, height)), scale) is ImageBrush s) glass.Background = s;
            else glass.SetResourceReference(Border.BackgroundProperty, "PanelGround");
        }
        w.Left = p.X - m.Left;
        w.Top = p.Y - m.Top;
    }

    public static void Enter(UIElement root, TranslateTransform slide, Anchor? anchor)
    {
        var (prop, start) = anchor?.Side switch
        {
            "left" => (TranslateTransform.XProperty, -8d),
            "right" => (TranslateTransform.XProperty, 8d),
            "top" => (TranslateTransform.YProperty, -8d),
            _ => (TranslateTransform.YProperty, 16d),
        };

        // Stops any running entrance and resets to the final state first, so a repeated call or
        // disabled system animations leave the element fully visible at rest.
        slide.BeginAnimation(TranslateTransform.XProperty, null);
        slide.BeginAnimation(TranslateTransform.YProperty, null);
        root.BeginAnimation(UIElement.OpacityProperty, null);
        slide.X = slide.Y = 0;
        root.Opacity = 1;
        if (!SystemParameters.ClientAreaAnimation) return;

        slide.SetValue(prop, start);
        root.Opacity = 0.01;
        FarolLook.AfterFirstFrame(() =>
        {
            slide.BeginAnimation(prop, new DoubleAnimation(0, TimeSpan.FromMilliseconds(240)) { EasingFunction = FarolLook.Glide });
            root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { EasingFunction = FarolLook.Glide });
        });
    }

    /// <summary>
    /// Worked example: at scale 1.5, pixel cell (300,600,60,60) becomes DIPs (200,400,40,40); with
    /// side "left", width 300 and height 200, that gives x=248 and y=320 before clamping.
    /// </summary>
    public static Point Place(Anchor a, double width, double height, double scale)
    {
        var cell = new Rect(a.Pixels.X / scale, a.Pixels.Y / scale, a.Pixels.Width / scale, a.Pixels.Height / scale);
        // The monitor is chosen from the cell's centre in pixels, before any scaling.
        var screen = Screen.FromPoint(new System.Drawing.Point((int)(a.Pixels.X + a.Pixels.Width / 2), (int)(a.Pixels.Y + a.Pixels.Height / 2))).WorkingArea;
        var work = new Rect(screen.Left / scale, screen.Top / scale, screen.Width / scale, screen.Height / scale);
        var (x, y) = a.Side switch
        {
            "left" => (cell.Right + 8, cell.Top + cell.Height / 2 - height / 2),
            "right" => (cell.Left - 8 - width, cell.Top + cell.Height / 2 - height / 2),
            _ => (cell.Left + cell.Width / 2 - width / 2, cell.Bottom + 8),
        };
        // The Math.Max calls keep the upper bound from falling below the lower one when the panel
        // is larger than the work area; Math.Clamp throws if min exceeds max.
        return new Point(Math.Clamp(x, work.Left + 8, Math.Max(work.Left + 8, work.Right - width - 8)),
                      Math.Clamp(y, work.Top + 8, Math.Max(work.Top + 8, work.Bottom - height - 8)));
    }

    /// <summary>
    /// Pixels is in device pixels; Side selects "left", "right" or "top", and any other value is
    /// treated as a cell below.
    /// </summary>
    public sealed record Anchor(Rect Pixels, string Side);
}
