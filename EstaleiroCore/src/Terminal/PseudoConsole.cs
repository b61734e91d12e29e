using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Estaleiro.Core.Claude;
using Microsoft.Win32.SafeHandles;

namespace Estaleiro.Core.Terminal;

/// <summary>
/// A program running in a Windows pseudo console (ConPTY, Windows 10 1809 or later): bytes typed go to
/// its input, everything it draws comes back as raw VT output.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PseudoConsole : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    struct Coord { public short X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct StartupInfo
    {
        public int cb;
        public IntPtr lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct StartupInfoEx { public StartupInfo StartupInfo; public IntPtr lpAttributeList; }

    [StructLayout(LayoutKind.Sequential)]
    struct ProcessInformation { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    /// <summary>The child's process handle, to wait on its exit.</summary>
    sealed class ProcessHandle : WaitHandle
    {
        public ProcessHandle(IntPtr handle) => SafeWaitHandle = new SafeWaitHandle(handle, ownsHandle: true);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attributes, int size);
    [DllImport("kernel32.dll")]
    static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr hpc);
    [DllImport("kernel32.dll")]
    static extern int ResizePseudoConsole(IntPtr hpc, Coord size);
    [DllImport("kernel32.dll")]
    static extern void ClosePseudoConsole(IntPtr hpc);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value,
                                                 IntPtr size, IntPtr previous, IntPtr returnSize);
    [DllImport("kernel32.dll")]
    static extern void DeleteProcThreadAttributeList(IntPtr list);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessW(string? application, StringBuilder commandLine, IntPtr processAttributes,
                                      IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment,
                                      string? currentDirectory, ref StartupInfoEx startup, out ProcessInformation info);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetExitCodeProcess(SafeWaitHandle process, out int code);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadFile(SafeFileHandle file, byte[] buffer, int count, out int read, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteFile(SafeFileHandle file, byte[] buffer, int count, out int written, IntPtr overlapped);

    const int ProcThreadAttributePseudoConsole = 0x00020016;
    const int StartfUseStdHandles = 0x00000100;
    const uint ExtendedStartupInfoPresent = 0x00080000;
    const uint CreateUnicodeEnvironment = 0x00000400;

    readonly IntPtr _hpc;
    readonly SafeFileHandle _input;
    readonly SafeFileHandle _output;
    readonly int _pid;
    readonly ProcessHandle _process;
    readonly RegisteredWaitHandle _exitWait;
    readonly TaskCompletionSource<int> _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly object _writeGate = new();
    readonly object _eventGate = new();
    Action<byte[]>? _onOutput;
    Action<int>? _onExited;
    int _reading, _consoleClosed, _released;
    volatile bool _closed;

    PseudoConsole(IntPtr hpc, SafeFileHandle input, SafeFileHandle output, ProcessInformation info)
    {
        _hpc = hpc;
        _input = input;
        _output = output;
        _pid = info.dwProcessId;
        CloseHandle(info.hThread);
        _process = new ProcessHandle(info.hProcess);
        _exitWait = ThreadPool.RegisterWaitForSingleObject(_process, (_, _) => OnExit(), null,
            Timeout.Infinite, executeOnlyOnce: true);
    }

    /// <summary>
    /// Starts <paramref name="spec"/> in a new pseudo console of <paramref name="cols"/> × <paramref name="rows"/>.
    /// The command line is used as it is (already quoted). Failure throws <see cref="Win32Exception"/>.
    /// </summary>
    public static PseudoConsole Start(ProcessSpec spec, string workingDir, short cols, short rows)
    {
        if (!CreatePipe(out var inputRead, out var inputWrite, IntPtr.Zero, 0)
            || !CreatePipe(out var outputRead, out var outputWrite, IntPtr.Zero, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        IntPtr hpc = IntPtr.Zero, list = IntPtr.Zero, env = IntPtr.Zero;
        bool started = false;
        try
        {
            int hr = CreatePseudoConsole(new Coord { X = cols, Y = rows }, inputRead, outputWrite, 0, out hpc);
            if (hr != 0) throw new Win32Exception(hr);

            var size = IntPtr.Zero;
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            list = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(list, 1, 0, ref size)
                || !UpdateProcThreadAttribute(list, 0, ProcThreadAttributePseudoConsole, hpc, IntPtr.Size,
                                              IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // Null std handles with STARTF_USESTDHANDLES: nothing of this process leaks into the child.
            var startup = new StartupInfoEx { lpAttributeList = list };
            startup.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();
            startup.StartupInfo.dwFlags = StartfUseStdHandles;
            env = Marshal.StringToHGlobalUni(EnvironmentBlock(spec));
            if (!CreateProcessW(null, new StringBuilder(spec.CommandLine), IntPtr.Zero, IntPtr.Zero, false,
                                ExtendedStartupInfoPresent | CreateUnicodeEnvironment, env, workingDir,
                                ref startup, out var info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            started = true;
            return new PseudoConsole(hpc, inputWrite, outputRead, info);
        }
        finally
        {
            if (list != IntPtr.Zero) { DeleteProcThreadAttributeList(list); Marshal.FreeHGlobal(list); }
            if (env != IntPtr.Zero) Marshal.FreeHGlobal(env);
            // The console holds its own copies of the child-side ends.
            inputRead.Dispose();
            outputWrite.Dispose();
            if (!started)
            {
                if (hpc != IntPtr.Zero) ClosePseudoConsole(hpc);
                inputWrite.Dispose();
                outputRead.Dispose();
            }
        }
    }

    /// <summary>
    /// This process's variables, minus <see cref="ProcessSpec.RemoveEnv"/>, plus <see cref="ProcessSpec.ExtraEnv"/>
    /// (names ignore case), sorted, as a NUL-separated block; the final NUL comes from the marshalled string.
    /// </summary>
    static string EnvironmentBlock(ProcessSpec spec)
    {
        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
            vars[(string)e.Key] = (string?)e.Value ?? "";
        foreach (var name in spec.RemoveEnv) vars.Remove(name);
        foreach (var (k, v) in spec.ExtraEnv) vars[k] = v;
        var block = new StringBuilder();
        foreach (var (k, v) in vars.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            block.Append(k).Append('=').Append(v).Append('\0');
        return block.ToString();
    }

    /// <summary>
    /// Each chunk the program draws, as a new array, on a reader thread (never the UI thread). The reader
    /// starts with the first handler, so nothing drawn before the caller subscribes is lost.
    /// </summary>
    public event Action<byte[]>? Output
    {
        add
        {
            lock (_eventGate) _onOutput += value;
            if (Interlocked.Exchange(ref _reading, 1) == 0)
                new Thread(ReadLoop) { IsBackground = true, Name = "pty-reader" }.Start();
        }
        remove { lock (_eventGate) _onOutput -= value; }
    }

    /// <summary>The exit code, raised once on a pool thread; a handler added after the exit is called at once.</summary>
    public event Action<int>? Exited
    {
        add
        {
            bool exited;
            lock (_eventGate) { _onExited += value; exited = _exit.Task.IsCompleted; }
            if (exited) ThreadPool.QueueUserWorkItem(_ => value?.Invoke(_exit.Task.Result));
        }
        remove { lock (_eventGate) _onExited -= value; }
    }

    void ReadLoop()
    {
        // The reader owns the output end: it ends on the broken pipe once the console is closed.
        var buffer = new byte[16 * 1024];
        using (_output)
            while (ReadFile(_output, buffer, buffer.Length, out int read, IntPtr.Zero) && read > 0)
                _onOutput?.Invoke(buffer.AsSpan(0, read).ToArray());
    }

    void OnExit()
    {
        int code = GetExitCodeProcess(_process.SafeWaitHandle, out var c) ? c : -1;
        // The exit watch is the process handle's last user; holding it until the exit is recorded
        // keeps the id from being reused while Release might still kill by id.
        _exitWait?.Unregister(null);   // null while the constructor has not stored it yet
        Action<int>? handlers;
        lock (_eventGate)
        {
            if (!_exit.TrySetResult(code)) return;
            handlers = _onExited;
        }
        _process.Dispose();
        handlers?.Invoke(code);
    }

    /// <summary>Sends bytes to the program's input. Does nothing once the console is ending.</summary>
    public void Write(ReadOnlySpan<byte> data)
    {
        if (_closed) return;
        var bytes = data.ToArray();
        lock (_writeGate)
            if (!_closed) WriteFile(_input, bytes, bytes.Length, out _, IntPtr.Zero);
    }

    /// <summary>Changes the console grid. Does nothing once the console is ending.</summary>
    public void Resize(short cols, short rows)
    {
        if (!_closed) ResizePseudoConsole(_hpc, new Coord { X = cols, Y = rows });
    }

    /// <summary>
    /// Closes the console (the program gets the console close), waits up to <paramref name="timeout"/> for it
    /// to exit, then ends the whole process tree and releases everything. Never throws.
    /// </summary>
    public async Task EndAsync(TimeSpan timeout)
    {
        _closed = true;
        await Task.Run(CloseConsole).ConfigureAwait(false);
        try { await _exit.Task.WaitAsync(timeout).ConfigureAwait(false); }
        catch (TimeoutException) { }
        await Task.Run(Release).ConfigureAwait(false);
    }

    /// <summary>Ends the program if it still runs and releases the console, off the calling thread.</summary>
    public void Dispose()
    {
        _closed = true;
        if (Volatile.Read(ref _released) == 0) Task.Run(Release);
    }

    void CloseConsole()
    {
        // ClosePseudoConsole can wait for the output to drain; the reader keeps draining it.
        if (Interlocked.Exchange(ref _consoleClosed, 1) == 0) ClosePseudoConsole(_hpc);
    }

    void Release()
    {
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        if (!_exit.Task.IsCompleted)
            try { Process.GetProcessById(_pid).Kill(entireProcessTree: true); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { /* já saiu */ }
        CloseConsole();
        lock (_writeGate) _input.Dispose();
        // A reader that never started still owns the output end.
        if (Interlocked.Exchange(ref _reading, 1) == 0) _output.Dispose();
    }
}
