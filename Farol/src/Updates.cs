/*
 * Tells whether a newer build is waiting and starts it on request, through one of two channels.
 * With the update script present in the checkout named by assembly metadata, Check fetches with
 * git, counts upstream commits and maps changed paths to tools through Parts, and Run launches the
 * script. Otherwise a configured release channel is compared with the running executable, and
 * RunAsync installs a verified download. Results land in Current and CheckedAt with Changed
 * raised, and a running Estaleiro can take the update over.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using PowerClaude;

namespace Farol;

/// What is still on the way. Checking stays offline on failure,
/// downloading only ever runs on demand.
static class Updates
{
    static readonly string Root = typeof(Updates).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "PowerClaudeDir")?.Value ?? "";

    static readonly string Script = Path.Combine(Root, "atualizar.ps1");

    static readonly string EstaleiroExe = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Estaleiro", "Estaleiro.exe");

    /// <summary>
    /// Commits is 0 on the feed channel; only the feed check sets Feed, and RunAsync picks its path
    /// from it.
    /// </summary>
    public sealed record Pending(int Commits, List<string> Parts, string Last, ReleaseFeed.Manifesto? Feed = null);

    public static Pending? Current { get; private set; }
    public static DateTime? CheckedAt { get; private set; }
    public static event Action? Changed;

    /// A checkout with the update script is used when present,
    /// otherwise the release feed is the channel.
    static bool Clone => File.Exists(Script);

    public static bool UsaCanal => !Clone && !string.IsNullOrWhiteSpace(ReleaseFeed.Canal);

    public static bool Available => Clone || UsaCanal;

    public static async Task<Pending?> Check()
    {
        if (!Available) return null;
        if (UsaCanal) return await CheckCanal();

        // Git returns null on any failure, so a null fetch means offline; rev-list counts upstream
        // commits missing from HEAD.
        bool online = await Git("fetch", "-q", "origin") is not null;
        var behind = online ? await Git("rev-list", "--count", "HEAD..@{u}") : null;
        // On this path CheckedAt and Changed are left untouched as well.
        if (!online || !int.TryParse(behind, out int commits))
        {
            // No connection tells us nothing. Whatever was known before is kept.
            return Current;
        }

        Current = null;
        var parts = commits > 0
            ? Parts((await Git("diff", "--name-only", "HEAD", "@{u}") ?? "").Split('\n'))
            : [];

        // The Estaleiro installs its own copy, which can be behind the checkout.
        bool missing = !File.Exists(EstaleiroExe);
        // Short-circuit: EstaleiroBehind runs git only when Estaleiro is not yet listed and the
        // executable exists.
        if (!parts.Contains("Estaleiro") && (missing || await EstaleiroBehind()))
            parts.Add("Estaleiro");

        // With 0 commits only Estaleiro can be listed, so Last says whether it is missing or stale
        // rather than quoting the upstream subject.
        if (parts.Count > 0)
            Current = new(commits,
                parts,
                commits > 0 ? await Git("log", "-1", "--format=%s", "@{u}") ?? ""
                    : (missing ? "o Estaleiro ainda não está instalado neste PC"
                               : "a versão do Estaleiro ficou para trás porque ele estava aberto"));
        // Only a completed check, even one that finds nothing, stamps the time and raises Changed.
        CheckedAt = DateTime.Now;
        Changed?.Invoke();
        return Current;
    }

    static async Task<Pending?> CheckCanal()
    {
        try
        {
            var m = await ReleaseFeed.Buscar(ReleaseFeed.Canal);
            // A newer manifest becomes one PowerClaude part that carries it; anything else clears
            // Current.
            Current = m is not null && ReleaseFeed.HaNova(ReleaseFeed.VersaoDoExe(), m)
                ? new(0, ["PowerClaude"], "versão " + m.Versao, m)
                : null;
            CheckedAt = DateTime.Now;
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        return Current;
    }

    /// Maps changed paths to the tools they affect, shared code counts for every tool but Claudash.
    public static List<string> Parts(IEnumerable<string> files)
    {
        var change = files.Select(f => f.Trim()).ToList();
        // Any change to a shared file (a src/PowerClaude/ folder) marks all four tools, but never Claudash.
        bool shared = change.Any(f => f.Contains("/src/PowerClaude/"));
        var parts = new List<string>();
        // Fixed order, each tool at most once; EstaleiroCore/ needs its own prefix because it does
        // not start with "Estaleiro/".
        foreach (var (part, folders) in new[] { ("Farol", new[] { "Farol/" }), ("Cais", ["Cais/"]), ("Doca", ["Doca/"]),
                                                ("Estaleiro", ["Estaleiro/", "EstaleiroCore/"]) })
            if (shared || change.Any(f => folders.Any(f.StartsWith))) parts.Add(part);
        if (change.Any(f => f.StartsWith("Claudash/"))) parts.Add("Claudash e Balsa");
        return parts;
    }

    /// True when the installed Estaleiro was not built from the latest commit
    /// that touched it.
    static async Task<bool> EstaleiroBehind()
    {
        // Without a revision git log starts at HEAD, giving the newest local commit touching these
        // paths; no such commit or a git failure counts as not behind.
        var changed = await Git("log", "-1", "--format=%H", "--", "Estaleiro", "EstaleiroCore",
            "Cais/src/PowerClaude/FarolDock.cs", "Doca/src/PowerClaude/FarolLook.cs", "Directory.Build.props");
        if (string.IsNullOrEmpty(changed)) return false;
        try
        {
            string marca = Path.Combine(Path.GetDirectoryName(EstaleiroExe)!, "versao.txt");
            // A missing versao.txt reads as empty and so counts as behind; read errors count as
            // not behind.
            string posto = File.Exists(marca) ? File.ReadAllText(marca).Trim() : "";
            return posto != changed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    static bool Running(string name)
    {
        var all = Process.GetProcessesByName(name);
        foreach (var p in all) p.Dispose();
        return all.Length > 0;
    }

    /// Downloads the installer, checks it against the published SHA-256 and only
    /// then starts it. A failure leaves the installed version untouched.
    public static async Task<string> RunAsync()
    {
        if (Current?.Feed is not { } m)
            return Run();

        if (Running("Estaleiro") && File.Exists(EstaleiroExe))
        {
            Apps.TryStart(new ProcessStartInfo(EstaleiroExe, "--atualizar") { UseShellExecute = false });
            return "O Estaleiro pergunta antes de fechar as sessões, atualiza tudo e volta sozinho.";
        }

        string? setup;
        try { setup = await ReleaseFeed.BaixarSetup(m); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            return "Não deu para baixar a atualização (sem rede, ou o endereço não respondeu).";
        }

        // Null from BaixarSetup is the hash mismatch; only the caught download and file errors
        // become a message, and others propagate.
        if (setup is null) return "O arquivo baixado não confere com o SHA-256 do manifesto. Nada foi instalado.";
        Apps.TryStart(new ProcessStartInfo(setup, "/SILENT") { UseShellExecute = false });
        return "Instalando a versão " + m.Versao + ". O Farol fecha e volta sozinho.";
    }

    public static string Run()
    {
        if (Current?.Parts.Contains("Estaleiro") == true && Running("Estaleiro") && File.Exists(EstaleiroExe))
        {
            Apps.TryStart(new ProcessStartInfo(EstaleiroExe, "--atualizar") { UseShellExecute = false });
            return "O Estaleiro pergunta antes de fechar as sessões, atualiza tudo e volta sozinho.";
        }
        // Bypass applies to this PowerShell process only; the script runs from the checkout
        // folder.
        Apps.TryStart(new ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Script },
            UseShellExecute = false, WorkingDirectory = Root
        });
        return "Atualizando numa janela à parte. O Farol fecha e volta sozinho.";
    }

    static async Task<string?> Git(params string[] args)
    {
        var si = new ProcessStartInfo("git")
        {
            WorkingDirectory = Root, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var a in args) si.ArgumentList.Add(a);
        // Both variables stop git and its credential manager from prompting, which would hang the
        // hidden process until the timeout.
        si.Environment["GIT_TERMINAL_PROMPT"] = "0";
        si.Environment["GCM_INTERACTIVE"] = "never";
        try
        {
            using var p = Process.Start(si)!;
            // Draining stderr concurrently keeps git from stalling on a full pipe.
            var output = p.StandardOutput.ReadToEndAsync();
            var _ = p.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            try { await p.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { p.Kill(); return null; }
            // A non-zero exit gives null; success gives trimmed stdout, so an empty result is "",
            // not null.
            return p.ExitCode == 0 ? (await output).Trim() : null;
        }
        catch (System.ComponentModel.Win32Exception) { return null; } // git not installed
    }
}
