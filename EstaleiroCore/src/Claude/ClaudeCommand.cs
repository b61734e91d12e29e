using System.Text;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Browser;
using Estaleiro.Core.Secrets;
using Estaleiro.Core.Sessions;

namespace Estaleiro.Core.Claude;

/// <summary>Monta a invocação do <c>claude</c> para a sessão viva.</summary>
public static class ClaudeCommand
{
    // O Windows aceita linha de comando de até 32.767 caracteres e recusa o processo acima disso
    // (ERROR_FILENAME_EXCED_RANGE) antes que o Claude rode. O motivo mais comum de estourar por aqui
    // é o prompt de uma persona grande virar argumento.
    private const int MaxCommandLine = 32_000;

    /// <summary>
    /// Variables a parent Claude Code session leaves in the environment; they go in the ProcessSpec
    /// list so the child starts as a fresh session rather than as a nested one.
    /// </summary>
    private static readonly string[] SessionMarkers =
    [
        "CLAUDECODE", "CLAUDE_CODE_CHILD_SESSION", "CLAUDE_CODE_SESSION_ID", "CLAUDE_PID",
        "CLAUDE_EFFORT", "CLAUDE_CODE_ENTRYPOINT", "CLAUDE_CODE_EXECPATH", "CLAUDE_CODE_MESSAGING_SOCKET",
        "CLAUDE_CODE_MESSAGING_TOKEN", "CLAUDE_CODE_CHILD_NOTES_DIR", "CLAUDE_CODE_SESSION_ATTENDED",
        "CLAUDE_CODE_SSE_PORT", "AI_AGENT",
    ];

    /// <summary>A linha de comando e o ambiente da sessão. O <c>--session-id</c> repete a guid, então
    /// o id interno sempre bate com o UUID do .jsonl e a continuidade é uma só.</summary>
    public static ProcessSpec Build(SessionLaunch launch, string claudeExe)
    {
        // Resume and a new session both pass the same guid, so the .jsonl and the tab keep one
        // identity across restarts.
        var args = launch.Resume ? $"--resume {launch.SessionId}" : $"--session-id {launch.SessionId}";
        if (!string.IsNullOrEmpty(launch.SettingsFile))
            args += " --settings " + Quote(launch.SettingsFile);

        // O shim .cmd/.bat do npm só roda pelo cmd.exe.
        var viaCmd = claudeExe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
                     claudeExe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);

        // An agent without AgentsJson still gets --agent, so the name must refer to a subagent
        // Claude already knows.
        if (launch.Agent is { } agent)
        {
            // `--agents` carrega o subagente inteiro (prompt, ferramentas e modelo) e `--agent` o põe à
            // frente da sessão. O JSON não atravessa o cmd.exe que embrulha o shim do npm.
            if (agent.AgentsJson is not null && viaCmd)
                throw new InvalidOperationException(
                    "Persona precisa do claude.exe (instalação nativa do Claude Code); este é o claude.cmd do npm.");

            if (agent.AgentsJson is not null) args += $" --agents {Quote(agent.AgentsJson)}";
            args += $" --agent {Quote(agent.Name)}";
            if (!string.IsNullOrEmpty(agent.AddDir))
                args += $" --add-dir {Quote(agent.AddDir)}";
        }

        if (!string.IsNullOrEmpty(launch.Extras?.PluginDir))
            args += $" --plugin-dir {Quote(launch.Extras.PluginDir)}";

        // The length check counts the quoted exe plus arguments before any cmd.exe wrapper, so the
        // wrapped line runs a few characters longer than the number checked.
        var line = Quote(claudeExe) + " " + args;
        if (line.Length > MaxCommandLine)
            throw new InvalidOperationException(
                $"As instruções do agente são grandes demais para a linha de comando ({line.Length} caracteres; o limite é {MaxCommandLine}).");

        // With /s, cmd.exe strips only the outer pair of quotes, leaving the quoted exe and quoted
        // arguments intact.
        if (viaCmd)
            line = $"cmd.exe /d /s /c \"{line}\"";

        // Case-insensitive keys match how Windows treats variable names, so a secret named like a
        // later key is overwritten, not duplicated.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Os segredos do terminal entram primeiro; nome que `SecretStore.Validate` reprova fica fora do ambiente.
        foreach (var (k, v) in launch.Extras?.Secrets ?? new Dictionary<string, string>())
            if (SecretStore.Validate(k) is null)
                env[k] = v;
        // The settings written below win over a secret with the same name, because they are
        // assigned after the secrets.
        if (!string.IsNullOrEmpty(launch.ConfigDir)) env["CLAUDE_CONFIG_DIR"] = launch.ConfigDir;
        // A session without its own tab id uses the session guid, so ESTALEIRO_TAB is never empty.
        env["ESTALEIRO_TAB"] = (launch.Tab ?? launch.SessionId).ToString();
        if (!string.IsNullOrEmpty(launch.Extras?.BrowserEndpoint))
            env[DevBrowser.EndpointVariable] = launch.Extras.BrowserEndpoint;
        // When no config dir is given, an inherited CLAUDE_CONFIG_DIR is also removed, so the
        // child falls back to its default profile.
        return new ProcessSpec(line, env,
            launch.ConfigDir is { Length: > 0 }
                ? SessionMarkers
                : [.. SessionMarkers, "CLAUDE_CONFIG_DIR"]);
    }

    /// <summary>O primeiro <c>claude.exe</c> ou <c>claude.cmd</c> nos diretórios do PATH, em ordem;
    /// senão o do instalador nativo em <c>~/.local/bin</c>.</summary>
    public static string? Locate(string pathEnv, string userProfile)
    {
        // A null PATH is treated as empty, so only the ~/.local/bin fallback is tried.
        foreach (var dir in (pathEnv ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            foreach (var name in new[] { "claude.exe", "claude.cmd" })
            {
                string full;
                // PATH entries may be wrapped in quotes; Path.Combine rejects some invalid
                // characters with ArgumentException.
                try { full = Path.Combine(dir.Trim('"'), name); }
                catch (ArgumentException) { continue; }           // um caractere inválido pula o diretório
                if (File.Exists(full)) return full;
            }

        // Reached only when no PATH directory holds either name; the .exe is checked before the
        // .cmd in each directory.
        var home = Path.Combine(userProfile, ".local", "bin", "claude.exe");
        return File.Exists(home) ? home : null;
    }

    // Aspas no padrão do CommandLineToArgvW: barras antes de uma aspa dobram e a aspa interna vira \".
    private static string Quote(string arg)
    {
        var sb = new StringBuilder("\"");
        var pending = 0;
        foreach (var c in arg)
        {
            // Backslashes are held back because their count depends on what follows: doubled
            // before a quote, kept as they are before any other character.
            if (c == '\\') { pending++; continue; }
            // Example: a\" becomes a\\\" (two backslashes for the one held back, then an escaped
            // quote).
            if (c == '"') sb.Append('\\', pending * 2 + 1).Append('"');
            else sb.Append('\\', pending).Append(c);
            pending = 0;
        }
        // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\ becomes
        // "C:\dir\\".
        return sb.Append('\\', pending * 2).Append('"').ToString();
    }
}
