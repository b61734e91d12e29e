using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Cais;

// System effects. Windows' own verb for a URL is how "open" reaches the default
// browser instead of a hand-rolled handler; the rest have no cheaper way.
static class Launcher
{
    public static void Browse(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    // Is the executable in a folder on PATH?
    static bool OnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')
            .Any(p => p.Length > 0 && File.Exists(Path.Combine(p, exe)));

    /// <summary>
    /// The folder is wrapped in quotes so a path with spaces stays a single argument.
    /// </summary>
    public static void Explorer(string dir) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\""));

    // PowerShell 7 when present -- Windows PowerShell 5.1 runs -NoExit without the
    // profile/console-read setup pwsh does, so it printed one line and died.
    static readonly string Shell = OnPath("pwsh.exe") ? "pwsh" : "powershell";

    /// <summary>
    /// wt must be on PATH, since UseShellExecute is false.
    /// </summary>
    public static void Logs(string container)
    {
        // One Windows Terminal window, all logs as tabs -- never a window per site.
        var psi = new System.Diagnostics.ProcessStartInfo("wt")
        {
            UseShellExecute = false, CreateNoWindow = true,
        };
        // Every token goes through ArgumentList so quoting is done per argument; "-w 0" targets
        // the most recent terminal window, so repeated calls add tabs to it. Single quotes are
        // doubled because the name lands inside a PowerShell single-quoted string.
        foreach (var a in new[] { "-w", "0", "nt", "--title", container + " · logs",
            Shell, "-NoExit", "-Command", $"docker logs -f --tail 200 '{container.Replace("'", "''")}'" })
            psi.ArgumentList.Add(a);
        System.Diagnostics.Process.Start(psi);
    }

    public static string? DockerDesktop()
    {
        // Resolves against this process's Program Files, and the result is null when the
        // executable is absent.
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Docker", "Docker", "Docker Desktop.exe");
        return File.Exists(exe) ? exe : null;
    }

    public static string? LanIp()
    {
        // Matched as substrings of both the adapter name and the description, ignoring case, so a
        // renamed adapter is still caught by its description.
        string[] virtualNames = { "vEthernet", "Hyper-V", "WSL", "Docker", "VirtualBox", "VMware", "Tailscale", "ZeroTier" };
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType is not NetworkInterfaceType.Loopback
                    and not NetworkInterfaceType.Tunnel &&
                // A virtual adapter can carry the default route (VMware); it is never the subnet a phone is on.
                !virtualNames.Any(v =>
                    n.Name.Contains(v, StringComparison.OrdinalIgnoreCase) ||
                    n.Description.Contains(v, StringComparison.OrdinalIgnoreCase)))
            .Select(n => n.GetIPProperties())
            .Where(p => p.GatewayAddresses.Any(g =>
                g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
            .SelectMany(p => p.UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
    }

}
