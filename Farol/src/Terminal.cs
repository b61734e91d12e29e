using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;

namespace Farol;

// Brings a cli session's window to the front: through Estaleiro when it hosts the session,
// otherwise through the session's console.
static class Terminal
{
    /// <summary>
    /// Top-level window class of Windows Terminal.
    /// </summary>
    const string WtClass = "CASCADIA_HOSTING_WINDOW_CLASS";
    static readonly object Gate = new();

    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
    [DllImport("kernel32.dll")] static extern bool FreeConsole();

    [DllImport("kernel32.dll")] static extern IntPtr GetConsoleWindow();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFile(string name, uint access, uint share,
        IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool WriteConsoleInput(IntPtr input, KeyRecord[] records, int length, out int written);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetConsoleTitle(StringBuilder title, int size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool SetConsoleTitle(string title);

    [DllImport("kernel32.dll")] static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll")]
    static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll")]
    static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
    [DllImport("user32.dll")] static extern int GetWindowTextLength(IntPtr hWnd);

    // A session hosted by Estaleiro is raised by Estaleiro itself: its session id goes down the
    // focus pipe. False when there is no such host or it doesn't answer.
    static bool InEstaleiro(int pid, string sessionId)
    {
        if (sessionId.Length == 0 ||
            Ancestor(pid, "Estaleiro") is not int estaleiro) return false;
        Native.AllowSetForegroundWindow(estaleiro);   // the activation is the host's to do
        try
        {
            using var pipe = new NamedPipeClientStream(".", "Estaleiro.Focus", PipeDirection.Out);
            // Waits at most 500 ms. A host that isn't listening counts as no host.
            pipe.Connect(500);
            using var w = new StreamWriter(pipe);
            // One line: the --focus flag, the \x1f separator, then the session id.
            w.WriteLine("--focus\x1f" + sessionId);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException) { return false; }
    }

    // The nearest ancestor with the given process name, at most eight hops up.
    static int? Ancestor(int pid, string name)
    {
        var parents = Parents();
        // Stops after eight hops, at a pid missing from the snapshot, or at parent 0. Reused pids
        // forming a cycle therefore can't loop forever.
        for (int i = 0, p = pid; i < 8 && parents.TryGetValue(p, out var up) && up != 0; i++, p = up)
            if (NameOf(up) == name) return up;
        return null;
    }

    static string NameOf(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Returns at once. The pipe wait and the title polling run on the thread pool.
    /// </summary>
    public static void Focus(int pid, string sessionId) => Task.Run(() =>
    {
        try
        {
            if (InEstaleiro(pid, sessionId)) return;        // Estaleiro raises its own window
            Bring(pid);
        }
        // The window can close between the read and the raise, and a cli can be killed behind an
        // attach that is still in flight; either way there is nothing left to do.
        catch (Exception e) when (e is ElementNotAvailableException or InvalidOperationException
            or ArgumentException or COMException or
            System.ComponentModel.Win32Exception) { }
    });

    /// <summary>
    /// Types the text into the cli's console input, as if typed there. Returns at once; the
    /// attach runs on the thread pool.
    /// </summary>
    public static void Type(int pid, string text) => Task.Run(() =>
    {
        try
        {
            if (!IsCli(pid)) return;
            lock (Gate)
            {
                FreeConsole();
                if (!AttachConsole(pid)) return;
                try
                {
                    // CONIN$ with GENERIC_READ|GENERIC_WRITE, shared read/write, OPEN_EXISTING.
                    var input = CreateFile("CONIN$", 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                    if (input == new IntPtr(-1)) return;
                    try
                    {
                        var keys = text.SelectMany(c => new[] { new KeyRecord(c, true), new KeyRecord(c, false) }).ToArray();
                        WriteConsoleInput(input, keys, keys.Length, out _);
                    }
                    finally { CloseHandle(input); }
                }
                finally { FreeConsole(); }
            }
        }
        catch (Exception e) when (e is ElementNotAvailableException or InvalidOperationException
            or ArgumentException or COMException or
            System.ComponentModel.Win32Exception) { }
    });

    static bool IsCli(int pid)
    {
        using var p = Process.GetProcessById(pid);
        // Only node or processes whose name starts with claude are attached to. The comparison is
        // case-sensitive.
        return p.ProcessName == "node" || p.ProcessName.StartsWith("claude");
    }

    // Raises the window that shows the cli's console: conhost's own window, its Windows Terminal
    // tab, or else the first visible window up its parent chain.
    static void Bring(int pid)
    {
        if (!IsCli(pid)) return;
        // A process has one console at a time, so concurrent Focus calls would detach each other
        // without the lock.
        lock (Gate)
        {
            // AttachConsole fails while this process is attached to any console.
            FreeConsole();
            if (!AttachConsole(pid)) return;
            try
            {
                var hwnd = GetConsoleWindow();
                // A visible ConsoleWindowClass window is conhost's own. Otherwise the Terminal tab
                // is tried, then an ancestor's window.
                if (Native.ClassOf(hwnd) == "ConsoleWindowClass" && IsWindowVisible(hwnd)) Raise(hwnd);
                else if (WtTab() is (var tabHwnd, var tab)) { ((SelectionItemPattern)tab.GetCurrentPattern(SelectionItemPattern.Pattern)).Select(); Raise(tabHwnd); }
                else if (HostWindow(pid) is { } host) Raise(host);
            }
            finally { FreeConsole(); }
        }
    }

    // The Windows Terminal tab showing the attached console, found by its title. When the title
    // matches no tab or several, the console briefly takes a unique title and the tab that shows it wins.
    static (IntPtr Hwnd, AutomationElement Tab)? WtTab()
    {
        // Longer titles are cut at the buffer size.
        var buffer = new StringBuilder(1024);
        GetConsoleTitle(buffer, buffer.Capacity);
        var title = buffer.ToString();
        var tabs = Tabs();
        var matches = tabs.Where(t => Plain(t.Tab.Current.Name) == Plain(title)).ToList();
        if (matches.Count == 1) return matches[0];
        // The random suffix keeps the marker from matching any other tab.
        var marker = "farol-" + Guid.NewGuid().ToString("N")[..8];
        SetConsoleTitle(marker);
        try
        {
            // Polls up to 12 times at 40 ms, about half a second, for Terminal to show the new
            // title.
            for (int i = 0; i < 12; i++)
            {
                Thread.Sleep(40);
                var hit = Tabs().FirstOrDefault(t => t.Tab.Current.Name == marker);
                if (hit.Tab != null) return hit;
            }
        }
        finally { SetConsoleTitle(title); }
        // No marker seen: falls back to the first title match, or null when there is none.
        return matches.Count > 0 ? matches[0] : null;
    }

    static List<(IntPtr Hwnd, AutomationElement Tab)> Tabs()
    {
        var found = new List<(IntPtr, AutomationElement)>();
        // Each tab item is paired with its Terminal window's handle, which is what gets raised.
        foreach (AutomationElement wt in AutomationElement.RootElement.FindAll(TreeScope.Children,
            new PropertyCondition(AutomationElement.ClassNameProperty, WtClass)))
            foreach (AutomationElement tab in wt.FindAll(TreeScope.Descendants, new PropertyCondition(
                AutomationElement.ControlTypeProperty, ControlType.TabItem)))
                found.Add((new IntPtr(wt.Current.NativeWindowHandle), tab));
        return found;
    }

    // Titles and tab names are compared without leading glyphs and trailing spaces.
    static string Plain(string s) => new string(s.SkipWhile(c => !char.IsLetterOrDigit(c)).ToArray()).TrimEnd();

    static void Raise(IntPtr hwnd)
    {
        // SetForegroundWindow alone would leave a minimized window minimized.
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9);        // SW_RESTORE
        Native.SetForegroundWindow(hwnd);
    }

    // The first ancestor of the cli, at most eight hops up, that owns a window worth raising.
    static IntPtr? HostWindow(int pid)
    {
        var parents = Parents();
        for (int i = 0, p = pid; i < 8 && parents.TryGetValue(p, out var up) && up != 0; i++, p = up)
            if (WindowOf(up) is { } own) return own;
        return null;
    }

    // A visible, unowned top-level window with a title; null when the process has none.
    static IntPtr? WindowOf(int pid)
    {
        var found = IntPtr.Zero;
        EnumWindows((h, _) =>
        {
            Native.GetWindowThreadProcessId(h, out uint owner);
            // Skips other processes' windows, hidden ones, and owned ones such as dialogs.
            if (owner != pid || !IsWindowVisible(h) || GetWindow(h, 4) != IntPtr.Zero) return true;   // GW_OWNER
            if (GetWindowTextLength(h) == 0) return true;
            found = h;
            // Returning false stops the enumeration at the first match.
            return false;
        }, IntPtr.Zero);
        return found == IntPtr.Zero ? null : found;
    }

    static Dictionary<int, int> Parents()
    {
        var map = new Dictionary<int, int>();
        var snap = CreateToolhelp32Snapshot(2, 0);                 // TH32CS_SNAPPROCESS
        // An invalid snapshot gives an empty map, so ancestor walks find nothing.
        if (snap == new IntPtr(-1)) return map;
        try
        {
            // Size has to be set before Process32FirstW, which fails otherwise.
            var e = new PROCESSENTRY32W { Size = Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool more = Process32FirstW(snap, ref e); more; more = Process32NextW(snap, ref e))
                map[e.ProcessId] = e.ParentProcessId;
        }
        finally { CloseHandle(snap); }
        return map;
    }

    // INPUT_RECORD carrying a KEY_EVENT_RECORD
    [StructLayout(LayoutKind.Explicit, Size = 20, CharSet = CharSet.Unicode)]
    struct KeyRecord
    {
        [FieldOffset(0)] public ushort EventType;
        [FieldOffset(4)] public int KeyDown;
        [FieldOffset(8)] public ushort RepeatCount;
        [FieldOffset(14)] public char UnicodeChar;

        public KeyRecord(char c, bool down)
        {
            EventType = 1;                                         // KEY_EVENT
            KeyDown = down ? 1 : 0;
            RepeatCount = 1;
            UnicodeChar = c;
        }
    }

    delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W
    {
        public int Size;
        public int Usage;
        public int ProcessId;
        public IntPtr DefaultHeapId;
        public int ModuleId;
        public int Threads;
        public int ParentProcessId;
        public int PriClassBase;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }
}
