using System.IO;

namespace Estaleiro.Core.Browser;

/// O que o Estaleiro sabe do dev-browser.
public static class DevBrowser
{
    public const string Version = "0.2.9";
    public const string EndpointVariable = "ESTALEIRO_NAVEGADOR";

    /// Procura o executável nas pastas do PATH e, por fim, em %APPDATA%\npm.
    public static string? Locate(string pathEnv, string appData)
    {
        // Directories are searched in PATH order, with npm last; within each, .exe is tried before
        // .cmd.
        foreach (var dir in (pathEnv ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Append(Path.Combine(appData, "npm")))
            foreach (var name in new[] { "dev-browser.exe", "dev-browser.cmd" })
            {
                string full;
                // Quoted PATH entries are unquoted. An entry with invalid characters is skipped
                // instead of failing the search.
                try { full = Path.Combine(dir.Trim('"'), name); }
                catch (ArgumentException) { continue; }
                // A .cmd batch file cannot be started directly, so StatusCommand wraps it.
                if (File.Exists(full)) return full;
            }
        return null;
    }

    /// O comando que pergunta o estado; um .cmd corre através do cmd.exe.
    public static (string File, string Arguments) StatusCommand(string exe) =>
        exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            ? ("cmd.exe", $"/d /s /c \"\"{exe}\" status\"")
            : (exe, "status");
}
