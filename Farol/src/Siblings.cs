using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Farol;

/// <summary>
/// The sibling apps, reached over a named pipe, with the installed exe as the
/// fallback for one that is not running.
/// </summary>
internal static class Siblings
{
    // The checkout root, stamped at build time as assembly metadata.
    private static readonly string Root = typeof(Siblings).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "PowerClaudeDir")?.Value ?? "";

    private static readonly string Programs = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");

    /// <summary>
    /// App "X" resolves to %LOCALAPPDATA%\Programs\X\X.exe.
    /// </summary>
    private static string Exe(string app) => Path.Combine(Programs, app, app + ".exe");

    public static bool Installed(string app) => File.Exists(Exe(app));

    /// <summary>
    /// Open the sibling beside (or above) the clicked segment, or close it — the shell
    /// decides which. When it is not running, its exe is started instead.
    /// </summary>
    public static void Toggle(nint farol, string app, Rect icon, string side)
    {
        // Focus is taken and then released to any process, so the sibling is allowed to bring its
        // window to the front.
        HandOver(farol);
        // The exe is started only when the pipe fails and the exe exists. A running sibling gets
        // the message instead.
        if (!Send(app, Line("toggle", icon, side)) && Installed(app))
            Apps.TryStart(new ProcessStartInfo(Exe(app)) { UseShellExecute = true });
    }

    /// <summary>
    /// Pop the sibling's shortcuts menu beside the segment. Only when it is running.
    /// </summary>
    public static void Menu(nint farol, string app, Rect icon, string side)
    {
        HandOver(farol);
        // No exe fallback here. A sibling that is not running shows no menu.
        Send(app, Line("menu", icon, side));
    }

    /// <summary>
    /// Coordinates are rounded and use the invariant culture, so the line parses the same
    /// everywhere, e.g. "toggle 10 0 42 32 top".
    /// </summary>
    private static string Line(string verb, Rect icon, string side) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{verb} {icon.Left:0} {icon.Top:0} {icon.Right:0} {icon.Bottom:0} {side}");

    private static void HandOver(nint farol)
    {
        Native.SetForegroundWindow(farol);
        Native.AllowSetForegroundWindow(-1);  // ASFW_ANY: the recipient may now take it
    }

    /// <summary>
    /// The sibling must accept the pipe within 300 ms, or this gives up and the
    /// exe path takes over.
    /// </summary>
    private static bool Send(string app, string line)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", app + ".Farol", PipeDirection.Out);
            // Throws TimeoutException when no server accepts within 300 ms, which counts as not
            // running.
            pipe.Connect(300);
            // The writer is disposed before the pipe, so its flush reaches the sibling before the
            // pipe closes.
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(line);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException) { return false; }
    }

    /// <summary>
    /// The sibling's own artwork — its .ico beside its project in the checkout's
    /// folder of the same name — else the icon extracted from its exe. Null when
    /// the sibling is not installed at all.
    /// </summary>
    public static ImageSource? Icon(string app, double pixels)
    {
        var path = Path.Combine(Root, app, app + ".ico");
        if (File.Exists(path)) return Frame(new Uri(path), pixels);
        if (!Installed(app)) return null;
        // The extracted icon is disposed after conversion.
        using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Exe(app));
        return ico == null ? null
            : System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
    }

    /// <summary>
    /// The smallest frame at least <paramref name="pixels"/> wide, else the largest,
    /// so the image shows a bitmap that already is that size instead of a downscaled one.
    /// </summary>
    public static ImageSource Frame(Uri ico, double pixels)
    {
        var frames = BitmapDecoder.Create(ico, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames;
        // With frames of 16, 32, 48 and 256, a request for 40 picks 48 and a request for 300 picks
        // 256.
        return frames.Where(f => f.PixelWidth >= pixels).OrderBy(f => f.PixelWidth).FirstOrDefault()
               ?? frames.OrderByDescending(f => f.PixelWidth).First();
    }
}
