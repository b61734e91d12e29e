using System.Text;
using System.Text.RegularExpressions;

namespace Estaleiro.Core.Claude;

/// <summary>
/// Um prompt de startup do Claude (a confiança da pasta ou os imports externos do CLAUDE.md),
/// posto como pergunta com sim e não.
/// </summary>
public sealed record StartupPrompt(
    StartupKind Kind, string Title, string Text, string YesLabel, string NoLabel)
{
    // Confirma a opção selecionada.
    public const string Confirm = "\r";
    /// <summary>
    /// The down arrow moves the selection away from the first option; Confirm then sends Enter.
    /// </summary>
    public static readonly string Yes = "\x1b[B"; // seta para baixo
}

/// <summary>
/// Acompanha a saída do Claude e reconhece os dois prompts de startup: a confiança da pasta e os
/// imports externos do CLAUDE.md. Cada um é devolvido uma só vez.
/// </summary>
public sealed partial class StartupWatch
{
    /// <summary>
    /// Only the latest 64 KiB are kept, so a prompt split across chunks is still found while memory
    /// stays bounded.
    /// </summary>
    private const int Window = 64 * 1024;
    private readonly string _projectDir;
    private readonly StringBuilder _raw = new();
    private readonly HashSet<StartupKind> _seen = [];

    public StartupWatch(string projectDir) => _projectDir = projectDir;

    /// <summary>Alimenta com o chunk cru da saída; devolve o prompt de startup se acabou de aparecer.</summary>
    public StartupPrompt? Feed(string chunk)
    {
        _raw.Append(chunk);
        if (_raw.Length > Window) _raw.Remove(0, _raw.Length - Window);

        // Escapes are removed before whitespace because cursor moves can split words; with all
        // spaces gone, the phrases are matched without spaces, such as Itrustthisfolder.
        var text = Spaces().Replace(Escapes().Replace(_raw.ToString(), ""), "");

        // Each phrase pair must appear together, so a partly drawn prompt is not reported until
        // both parts have arrived.
        if (!_seen.Contains(StartupKind.Confianca) &&
            text.Contains("Itrustthisfolder", StringComparison.Ordinal) &&
            text.Contains("No,exit", StringComparison.Ordinal))
        {
            // Marked as seen before returning, so later redraws in the window never report the
            // same prompt twice.
            _seen.Add(StartupKind.Confianca);

            // Permissões pré-aprovadas em .claude/settings.local.json passam a valer sem perguntar.
            var pre = PreApproves().Match(text);
            var body = "Antes de começar, o Claude Code pergunta se você confia em " + _projectDir +
                ". Confiar deixa o Claude ler, editar e executar arquivos aqui e carrega as configurações da pasta.";
            if (pre.Success)
                body += " Esta pasta pré-aprova " + pre.Groups[1].Value + " permissões de ferramentas " +
                         "em .claude/settings.local.json, que passam a valer sem perguntar (a lista está no terminal).";
            return new StartupPrompt(StartupKind.Confianca, "Confiar nesta pasta?", body,
                "Confiar nesta pasta", "Não confiar (fecha o Claude)");
        }

        if (!_seen.Contains(StartupKind.ImportsExternos) &&
            text.Contains("AllowexternalCLAUDE.mdfileimports?", StringComparison.Ordinal) &&
            text.Contains("disableexternalimports", StringComparison.Ordinal))
        {
            _seen.Add(StartupKind.ImportsExternos);

            // Repeated paths are reduced to distinct file names; text that spans a removed space
            // can merge into a longer match.
            var names = Imports().Matches(text).Select(m => Path.GetFileName(m.Value)).Distinct().ToList();
            var list = names.Count > 0 ? " (" + string.Join(", ", names) + ")" : "";
            return new StartupPrompt(StartupKind.ImportsExternos, "Permitir imports de fora da pasta?",
                "O CLAUDE.md importa arquivos de fora desta pasta" + list + ". " +
                "Permitir carrega esses arquivos nas sessões daqui; não permitir segue sem eles.",
                "Permitir", "Não permitir");
        }

        return null;
    }

    /// <summary>
    /// Covers CSI sequences, OSC ended by BEL or ST, and two-byte ESC sequences.
    /// </summary>
    [GeneratedRegex(@"\x1b\[[0-9;?]*[ -/]*[@-~]|\x1b\][^\x07\x1b]*(\x07|\x1b\\)|\x1b[@-_]")]
    private static partial Regex Escapes(); // CSI, OSC e ESC de dois bytes
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
    [GeneratedRegex(@"pre-approves(\d+)toolpermission")]
    private static partial Regex PreApproves();
    [GeneratedRegex(@"[A-Za-z]:\\[^:*?""<>|]+?\.md", RegexOptions.IgnoreCase)]
    private static partial Regex Imports();
}
