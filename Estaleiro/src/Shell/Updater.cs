using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows.Threading;
using Estaleiro.Core.State;
using PowerClaude;

namespace Estaleiro.Shell;

/// <summary>Avisa quando há versão nova; instalar fica para quando a pessoa pedir.
/// O modo do instalado escolhe como saber: no instalado, o canal de versões; num clone da obra, o git.</summary>
internal sealed class Updater
{
    public event Action? Changed;
    public bool Pending { get; private set; }
    public ReleaseFeed.Manifesto? Disponivel { get; private set; }

    private static readonly string Clone = typeof(Updater).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "PowerClaudeDir")?.Value ?? "";

    /// <summary>
    /// The git clone when Applies; otherwise Canal, the release channel of a setup-installed copy
    /// (Desligado only without a channel).
    /// </summary>
    public static ModoAtualizacao Modo => SelfUpdate.Modo(Applies, ReleaseFeed.Canal);

    /// <summary>Se este programa pode verificar atualizações: instalado, ou num clone íntegro da obra.</summary>
    public static bool Applies => SelfUpdate.Applies(AppContext.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Clone);

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(5) };

    public void Start()
    {
        if (Modo == ModoAtualizacao.Desligado)
            return;
        if (Modo == ModoAtualizacao.Canal)
            _timer.Interval = TimeSpan.FromHours(6);
        // Manual calls and timer ticks can overlap, but the _checking flag keeps them from running
        // at once. This works only because the dispatcher runs everything on one thread.
        _timer.Tick += async (_, _) => await Check();
        _timer.Start();
        // The first check runs now without waiting; later ones come with the ticks.
        Check();
    }

    private bool _checking; // um tique não começa enquanto o anterior ainda verifica

    /// <summary>Vê se há programa novo e avisa só se mudou (não repete a notificação a cada tique).</summary>
    public async Task Check()
    {
        if (_checking)
            return;
        _checking = true;
        try
        {
            if (Modo == ModoAtualizacao.Canal)
            {
                await CheckCanal();
                return;
            }
            await Git("fetch", "-q", "origin");
            // "@{u}" fails when no upstream is set, Git then returns null, and the second call
            // reads HEAD alone. Only commits that touch what Estaleiro is built from count: its two
            // folders, the shared files it links and the shared build settings (as atualizar.ps1).
            string? latest = await Git("log", "-1", "--format=%H", "HEAD", "@{u}", "--", "Estaleiro", "EstaleiroCore",
                                "Cais/src/PowerClaude/FarolDock.cs", "Doca/src/PowerClaude/FarolLook.cs", "Directory.Build.props")
                          ?? await Git("log", "-1", "--format=%H", "HEAD", "--", "Estaleiro", "EstaleiroCore",
                                "Cais/src/PowerClaude/FarolDock.cs", "Doca/src/PowerClaude/FarolLook.cs",
                                "Directory.Build.props"); // sem remoto configurado, vale o próprio HEAD
            bool behind = SelfUpdate.Behind(SelfUpdate.Installed(AppContext.BaseDirectory), latest);
            // Changed fires only when the state flips, so a pending update is not announced again
            // on every tick.
            if (behind == Pending)
                return;
            Pending = behind;
            Changed?.Invoke();
        }
        finally
        {
            _checking = false;
        }
    }

    private async Task CheckCanal()
    {
        try
        {
            // Disponivel becomes null both when the feed gives nothing and when the version is not
            // newer.
            Disponivel = await ReleaseFeed.Buscar(ReleaseFeed.Canal) is { } m && ReleaseFeed.HaNova(ReleaseFeed.VersaoDoExe(), m) ? m : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            Errors.Log("atualizar (canal)", e);
            // On failure both Disponivel and Pending keep their old values.
            return; // falha de rede: o próximo tique tenta de novo
        }
        bool pending = Disponivel is not null;
        if (pending == Pending)
            return;
        Pending = pending;
        Changed?.Invoke();
    }

    /// <summary>Baixa o instalador da versão nova; null se o download falhar.</summary>
    public static async Task<string?> BaixarSetup(ReleaseFeed.Manifesto m)
    {
        try
        {
            return await ReleaseFeed.BaixarSetup(m);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            Errors.Log("atualizar (baixar o setup)", e);
            return null;
        }
    }

    /// <summary>Entrega a atualização ao instalador: um PowerShell oculto espera este processo sair
    /// e roda o setup em silêncio, pedindo que o programa seja reaberto.</summary>
    public static bool RunSetup(string setup)
    {
        try
        {
            // The path goes inside PowerShell single quotes, where a quote is escaped by doubling
            // it, so an apostrophe in the path does not end the string.
            string quotedSetup = "'" + setup.Replace("'", "''") + "'";
            ProcessStartInfo start = new("powershell.exe");
            start.ArgumentList.Add("-NoProfile");
            start.ArgumentList.Add("-ExecutionPolicy");
            start.ArgumentList.Add("Bypass");
            start.ArgumentList.Add("-WindowStyle");
            start.ArgumentList.Add("Hidden");
            start.ArgumentList.Add("-Command");
            // Wait-Process holds off the installer until this process has exited, and
            // SilentlyContinue covers a process that is already gone.
            start.ArgumentList.Add($"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; & {quotedSetup} /SILENT /REABRIR_ESTALEIRO");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            // The Process object is disposed at once; the child keeps running on its own.
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception e) when (e is Win32Exception or IOException)
        {
            Errors.Log("atualizar (setup)", e);
            return false;
        }
    }

    /// <summary>Alternativa pelo clone: roda o `atualizar.ps1` do repositório, pedindo que o programa seja reaberto.</summary>
    public static bool RunScript()
    {
        try
        {
            ProcessStartInfo start = new("powershell.exe");
            start.ArgumentList.Add("-NoProfile");
            start.ArgumentList.Add("-ExecutionPolicy");
            start.ArgumentList.Add("Bypass");
            start.ArgumentList.Add("-File");
            start.ArgumentList.Add(Path.Combine(Clone, SelfUpdate.Script));
            start.ArgumentList.Add("-ReabrirEstaleiro");
            start.UseShellExecute = false;
            // The script runs from the clone root, so relative paths inside it resolve there.
            start.WorkingDirectory = Clone;
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception e) when (e is Win32Exception or IOException)
        {
            Errors.Log("atualizar", e);
            return false;
        }
    }

    /// <summary>git sem janela e sem pedir credenciais; passado um minuto, o processo é morto e o resultado é null.</summary>
    private static async Task<string?> Git(params string[] args)
    {
        ProcessStartInfo psi = new("git") { WorkingDirectory = Clone, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Both variables stop git and its credential helper from waiting for input, which would
        // otherwise hang until the timeout.
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        psi.Environment["GCM_INTERACTIVE"] = "never";
        foreach (string a in args)
            psi.ArgumentList.Add(a);
        try
        {
            using Process p = Process.Start(psi)!;
            // Both pipes are read before waiting, so a full output buffer cannot block git and
            // cause a timeout.
            Task<string> output = p.StandardOutput.ReadToEndAsync();
            Task<string> errors = p.StandardError.ReadToEndAsync();
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));
            try
            {
                await p.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                p.Kill(); // sem isto o git seguiria vivo
                return null;
            }
            // A non-zero exit code gives null, the same as a timeout. For the upstream query, this
            // is what triggers the HEAD-only fallback.
            return p.ExitCode == 0 ? (await output).Trim() : null;
        }
        catch (Win32Exception)
        {
            return null; // git ausente: sem verificação, e não se fala dela
        }
    }
}
