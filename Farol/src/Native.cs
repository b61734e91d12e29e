using System.Runtime.InteropServices;
using System.Text;

namespace Farol;

/// <summary>
/// The Win32 calls the bar, its panels and the machine sample share. P/Invoke only, no
/// WPF or WinForms type, so the pure files that use it stay linkable by the tests.
/// </summary>
internal static class Native
{
    [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int pid);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageNameW(nint process, uint flags, StringBuilder name, ref uint size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);

    [DllImport("kernel32.dll")] public static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    [DllImport("user32.dll")] static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] static extern nint MonitorFromRect(ref RECT rect, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);

    /// <summary>The exe path of a process; null when it cannot be opened or read.</summary>
    public static string? ProcessPath(uint pid)
    {
        var h = OpenProcess(0x1000, false, pid);                    // PROCESS_QUERY_LIMITED_INFORMATION
        if (h == 0) return null;
        try
        {
            var name = new StringBuilder(1024);
            uint size = (uint)name.Capacity;
            return QueryFullProcessImageNameW(h, 0, name, ref size) ? name.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>The window's class name; "" when it has none to give.</summary>
    public static string ClassOf(nint hwnd)
    {
        var name = new StringBuilder(256);
        return GetClassNameW(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    public readonly record struct MemoryLoad(int UsedPct);

    /// <summary>The physical memory in use, in percent, as Windows reports it.</summary>
    public static MemoryLoad Memory()
    {
        var s = new MEMORYSTATUSEX { Length = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return new((int)(GlobalMemoryStatusEx(ref s) ? s.MemoryLoad : 0));
    }

    /// <summary>Presses the keys as one chord: downs in order, ups in reverse.</summary>
    public static void Press(params ushort[] vk)
    {
        var inputs = new INPUT[vk.Length * 2];
        for (var i = 0; i < vk.Length; i++)
        {
            inputs[i] = new INPUT { Type = 1, U = new() { Key = new KEYBDINPUT { Vk = vk[i] } } };
            inputs[inputs.Length - 1 - i] = new INPUT { Type = 1, U = new() { Key = new KEYBDINPUT { Vk = vk[i], Flags = 2 } } };  // KEYEVENTF_KEYUP
        }
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>Back to the top of the topmost band, without moving, sizing or activating.</summary>
    public static void BringToTop(nint hwnd) => SetWindowPos(hwnd, -1, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);

    /// <summary>
    /// Out of Alt+Tab and the taskbar, and never activated by a click: the bar reads the
    /// foreground window at click time as what was on top.
    /// </summary>
    public static void MakeToolWindow(nint hwnd)
    {
        const int GWL_EXSTYLE = -20;
        const long WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000, WS_EX_APPWINDOW = 0x40000;
        var style = (long)GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)((style | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE) & ~WS_EX_APPWINDOW));
    }

    /// <summary>The work area, in pixels, of the monitor holding most of the given bounds.</summary>
    public static System.Drawing.Rectangle WorkArea(System.Drawing.Rectangle monitorBounds)
    {
        var r = new RECT { Left = monitorBounds.Left, Top = monitorBounds.Top, Right = monitorBounds.Right, Bottom = monitorBounds.Bottom };
        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfoW(MonitorFromRect(ref r, 2), ref info)) return monitorBounds;   // MONITOR_DEFAULTTONEAREST
        var w = info.Work;
        return System.Drawing.Rectangle.FromLTRB(w.Left, w.Top, w.Right, w.Bottom);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int Size; public RECT Monitor, Work; public uint Flags; }

    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct KEYBDINPUT { public ushort Vk, Scan; public uint Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT { public int X, Y; public uint Data, Flags, Time; public nint ExtraInfo; }

    // The union is sized by its largest member, MOUSEINPUT; sequential layout aligns it per platform.
    [StructLayout(LayoutKind.Explicit)]
    struct InputUnion { [FieldOffset(0)] public MOUSEINPUT Mouse; [FieldOffset(0)] public KEYBDINPUT Key; }

    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint Type; public InputUnion U; }
}
