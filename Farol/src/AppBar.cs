using System.Runtime.InteropServices;

namespace Farol;

/// <summary>
/// The bar as a Windows AppBar: the shell keeps the band free of maximized windows and
/// tells the bar when the work area moves or a fullscreen app opens.
/// </summary>
internal static class AppBar
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct APPBARDATA
    {
        public int Size;
        public nint Hwnd;
        public uint CallbackMessage;
        public uint Edge;
        public RECT Rc;
        public nint Param;
    }

    [DllImport("shell32.dll")] static extern nuint SHAppBarMessage(uint msg, ref APPBARDATA data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);

    const uint ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3;
    const uint ABE_LEFT = 0, ABE_TOP = 1, ABE_RIGHT = 2;

    /// <summary>
    /// The message the shell posts to the bar: wParam 1 = ABN_POSCHANGED, 2 = ABN_FULLSCREENAPP
    /// (lParam non-zero when a fullscreen app opens).
    /// </summary>
    public static readonly int Callback = RegisterWindowMessage("Farol.AppBar");

    static APPBARDATA Data(nint hwnd) => new() { Size = Marshal.SizeOf<APPBARDATA>(), Hwnd = hwnd };

    /// <summary>Registers the bar, also when nothing is reserved, so the fullscreen notice still arrives.</summary>
    public static void New(nint hwnd)
    {
        var d = Data(hwnd);
        d.CallbackMessage = (uint)Callback;
        SHAppBarMessage(ABM_NEW, ref d);
    }

    public static void Remove(nint hwnd)
    {
        var d = Data(hwnd);
        SHAppBarMessage(ABM_REMOVE, ref d);
    }

    /// <summary>
    /// Reserves a band <paramref name="thickPx"/> thick along the side's edge of the screen; the
    /// shell may move the edge (another AppBar), the thickness is kept from where it left it.
    /// Returns the band in pixels.
    /// </summary>
    public static RECT Reserve(nint hwnd, string side, System.Drawing.Rectangle screen, int thickPx)
    {
        var d = Data(hwnd);
        d.Edge = side == "left" ? ABE_LEFT : side == "right" ? ABE_RIGHT : ABE_TOP;
        d.Rc = new RECT { Left = screen.Left, Top = screen.Top, Right = screen.Right, Bottom = screen.Bottom };
        Thick(ref d.Rc, d.Edge, thickPx);
        SHAppBarMessage(ABM_QUERYPOS, ref d);
        Thick(ref d.Rc, d.Edge, thickPx);
        SHAppBarMessage(ABM_SETPOS, ref d);
        return d.Rc;
    }

    // The band keeps the edge it is docked on and spans thickPx inward from it.
    static void Thick(ref RECT rc, uint edge, int thickPx)
    {
        if (edge == ABE_LEFT) rc.Right = rc.Left + thickPx;
        else if (edge == ABE_RIGHT) rc.Left = rc.Right - thickPx;
        else rc.Bottom = rc.Top + thickPx;
    }
}
