using System.Diagnostics;
using System.IO;

namespace Doca;

/// <summary>Abre as coisas. Tudo com <see cref="ProcessStartInfo.UseShellExecute"/> falso.</summary>
internal static class Launcher
{
    /// <summary>
    /// Chosen once at startup; PowerShell 7 is preferred when pwsh.exe is on PATH.
    /// </summary>
    static readonly string Shell = OnPath("pwsh.exe") ? "pwsh" : "powershell";

    static bool OnPath(string exe) => (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(';').Any(p => p.Length > 0 && File.Exists(Path.Combine(p, exe)));

    /// <summary>Abre o Windows Terminal direto na pasta. Lança Win32Exception se o wt faltar.</summary>
    public static void Terminal(string dir, string title, string command)
    {
        // ';' fora de aspas vira separador de subcomandos do wt: \; escapa.
        var psi = new ProcessStartInfo("wt") { UseShellExecute = false, CreateNoWindow = true };
        // "-w 0" targets the most recent Terminal window, so each launch opens a new tab there
        // instead of a new window.
        foreach (var a in new[] { "-w", "0", "nt", "-d", dir, "--title", title, Shell, "-NoExit", "-Command", command.Replace(";", "\\;") })
            psi.ArgumentList.Add(a);
        // UseShellExecute false means a missing wt raises Win32Exception, which the caller turns
        // into a message.
        Process.Start(psi);
    }

    public static void Start(string exe, string arg) =>
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { arg } });
}
