using System;
using System.Linq;

namespace Estaleiro.Core.Agents;

/// <summary>
/// Identidades dos agentes-equipe. O orquestrador e o executor carregam nomes com significado no código:
/// um é o motor do passo a passo, o outro é o agente de trabalho que o plano chama pelo nome.
/// </summary>
public static class AgentRole
{
    public const string OrchestratorName = "orquestrador";
    public const string ExecutorName = "executor";

    /// <summary>
    /// Só conta como somente leitura o agente com lista de tools explícita, sem ferramentas que
    /// escrevem, rodam comandos ou chamam outros agentes.
    /// </summary>
    public static bool IsReadOnly(AgentDefinition a) =>
        a.ToolList.Count > 0 &&
        !a.ToolList.Any(t => Writers.Contains(t, StringComparer.OrdinalIgnoreCase) ||
                             t.StartsWith("Agent", StringComparison.OrdinalIgnoreCase));

    public static AgentKind Of(AgentDefinition def)
    {
        // Matched by name only, case-insensitively; the name check comes before the tool check, so
        // the orchestrator stays Orquestrador even with a read-only tool list.
        if (IsName(def.Name, OrchestratorName)) return AgentKind.Orquestrador;
        if (IsName(def.Name, ExecutorName)) return AgentKind.Executor;
        return IsReadOnly(def) ? AgentKind.Dominio : AgentKind.Outro;
    }

    /// <summary>
    /// Renomear ou remover a marca mudaria o caráter do agente gravado: o código passaria a tratar
    /// um agente de trabalho comum como se fosse o central, ou vice-versa.
    /// </summary>
    public static SaveCheck CheckSave(AgentDefinition before, AgentDefinition after)
    {
        var wasCentral = IsName(before.Name, OrchestratorName);
        // The rename test is case-sensitive while the role test is not, so even changing only case
        // counts as a rename and is refused.
        if (!before.Name.Equals(after.Name, StringComparison.Ordinal) &&
            (wasCentral || IsName(before.Name, ExecutorName)))
            return new SaveCheck($"O agente {before.Name} não pode ser renomeado: o agente central e o plano o chamam por esse nome.", null);
        if (!wasCentral) return new SaveCheck(null, null);
        // Losing approval that existed is an error; a central agent that never had it only gets a
        // warning, so old files can still be saved.
        if (!Teams.ApprovesPlan(after))
            return Teams.ApprovesPlan(before)
                ? new SaveCheck("Sem a marca <!-- estaleiro:aprova-plano --> no texto e a ferramenta AskUserQuestion nas tools, o agente central deixa de acionar esta equipe. Mantenha os dois no orquestrador.", null)
                : new SaveCheck(null, "Este orquestrador não pede aprovação do plano: o agente central não aciona a equipe sem a marca <!-- estaleiro:aprova-plano --> e a ferramenta AskUserQuestion.");
        // The last line is taken after trimming and skipping blank lines, so trailing whitespace
        // after the marker is accepted.
        var lastLine = after.Body.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
        return lastLine != Teams.ApprovalMarker
            ? new SaveCheck(null, "A marca <!-- estaleiro:aprova-plano --> deveria ser a última linha do texto do orquestrador.")
            : new SaveCheck(null, null);
    }

    private static bool IsName(string name, string expected) => name.Equals(expected, StringComparison.OrdinalIgnoreCase);

    private static readonly string[] Writers = ["Write", "Edit", "MultiEdit", "Bash", "PowerShell", "NotebookEdit"];
}

/// <summary>
/// Em <paramref name="Error"/> a gravação fica proibida.
/// Em <paramref name="Warning"/> a tela avisa e exige confirmação.
/// </summary>
public sealed record SaveCheck(string? Error, string? Warning);
