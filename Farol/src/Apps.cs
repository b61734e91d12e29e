using System.Diagnostics;
using System.IO;

namespace Farol;

static class Apps
{
    /// <summary>
    /// The URI is opened through the shell, so it goes to whatever handler is registered for it.
    /// </summary>
    public static void Uri(string uri) => TryStart(new(uri) { UseShellExecute = true });

    // A missing executable or an unregistered handler is silently ignored.
    public static void TryStart(ProcessStartInfo psi)
    {
        try { Process.Start(psi); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or FileNotFoundException) { }
    }

    // The largest memory users: grouped by exe name (svchost is dozens of processes, and what
    // you can act on is the program), ranked by the group's summed working set.
    public static List<(string Name, long Bytes)> TopMemory(int max)
    {
        // Every Process handle is disposed in the finally, including filtered and unranked ones.
        // ToList runs the query before that happens.
        var all = Process.GetProcesses();
        try
        {
            return all
                .GroupBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Key is not ("Idle" or "System" or "Registry" or "Memory Compression"))
                .Select(g => (p: g.First(), ws: g.Sum(p => Safe(() => p.WorkingSet64))))
                .OrderByDescending(x => x.ws)
                .Take(max)
                .Select(x => (Name: DisplayName(x.p), x.ws))
                .ToList();
        }
        finally { foreach (var p in all) p.Dispose(); }
    }

    private static string DisplayName(Process p)
    {
        var path = Native.ProcessPath((uint)p.Id);
        if (path != null)
            try
            {
                // The file description names the program better than the exe does. Empty or
                // unreadable falls back to the process name.
                if (FileVersionInfo.GetVersionInfo(path).FileDescription is { Length: > 0 } d)
                    return d.Trim();
            }
            catch (IOException) { }
        return p.ProcessName;
    }

    private static long Safe(Func<long> f) { try { return f(); } catch (InvalidOperationException) { return 0; } }
}
