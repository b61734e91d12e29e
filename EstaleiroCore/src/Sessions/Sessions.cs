using System.Text.Json;

namespace Estaleiro.Core.Sessions;

/// <summary>
/// Um evento de hook, já reduzido ao que o acompanhamento usa.
/// Agente vem do próprio evento (FromSubagent): os hooks principais e os dos
/// subagentes fluem juntos, e é para contabilidade confiável que o Claude Code
/// recomenda SubagentStart/SubagentStop.
/// </summary>
public sealed record HookEvent(
    string Name, string? Tool, bool FromSubagent, string? AgentId,
    bool AsyncAgent, string? NotificationType, string? FilePath,
    string? Source, string? Error = null, string? AgentType = null, string? SubagentType = null,
    string? Description = null, string? Launched = null, string? SessionId = null)
{
    public static HookEvent? Parse(string eventName, JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return null;
        // The payload's own hook_event_name wins over the name passed in. An empty result from
        // both is rejected.
        var name = Str(payload, "hook_event_name") ?? eventName;
        if (string.IsNullOrEmpty(name)) return null;

        var tool = Str(payload, "tool_name");
        var agentId = Str(payload, "agent_id");

        string? file = null, subagent = null, desc = null;
        if (payload.TryGetProperty("tool_input", out var input)
            && input.ValueKind == JsonValueKind.Object)
        {
            // notebook_path is used only when file_path is absent or not a string.
            file = Str(input, "file_path") ?? Str(input, "notebook_path");
            // subagent_type and description are read only for Agent or Task calls, and stay null
            // for other tools.
            if (tool is "Agent" or "Task")
            {
                subagent = Str(input, "subagent_type");
                desc = Str(input, "description");
            }
        }

        string? launched = null;
        var async = false;
        if (name == "PostToolUse" && tool is "Agent" or "Task"
            && payload.TryGetProperty("tool_response", out var response)
            && response.ValueKind == JsonValueKind.Object)
        {
            launched = Str(response, "agentId");
            // Only a JSON true counts. A missing, false or string isAsync gives false.
            async = response.TryGetProperty("isAsync", out var a) && a.ValueKind == JsonValueKind.True;
        }

        string? notification = null;
        if (name == "Notification")
            notification = Str(payload, "notification_type") ?? Infer(Str(payload, "message"));

        return new HookEvent(
            Name: name, Tool: tool, FromSubagent: agentId is not null, AgentId: agentId,
            AsyncAgent: async, NotificationType: notification, FilePath: file,
            Source: Str(payload, "source"), Error: Str(payload, "error"),
            AgentType: Str(payload, "agent_type"), SubagentType: subagent, Description: desc,
            Launched: launched, SessionId: Str(payload, "session_id"));
    }

    // Fallback para builds sem a propriedade.
    private static string Infer(string? message)
    {
        // A null message becomes empty and falls through to "other". Matching is case-insensitive
        // through invariant lowercasing.
        var text = (message ?? "").ToLowerInvariant();
        // Permission words are tested first, so a message containing both "approve" and "idle"
        // counts as permission_prompt.
        if (text.Contains("permission") || text.Contains("permiss") || text.Contains("approve"))
            return "permission_prompt";
        if (text.Contains("waiting for your input") || text.Contains("idle")) return "idle_prompt";
        return "other";
    }

    /// <summary>
    /// Non-string values, such as numbers or null, read as absent rather than throwing.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

/// <summary>
/// A máquina de estados de uma sessão de agente — o núcleo de domínio.
/// </summary>
public sealed class SessionState
{
    public SessionStatus Status { get; private set; }
    public WaitReason Reason { get; private set; }
    public DateTime Since { get; private set; }

    /// <summary>rate_limit no StopFailure. Só StopFailure.</summary>
    public bool LimitHit { get; private set; }

    public int EventCount { get; private set; }

    /// <summary>Subagente → em segundo plano (AsyncAgent).</summary>
    private readonly Dictionary<string, bool> _agents = new();

    /// <summary>
    /// agent_ids já vistos com SubagentStop.
    /// </summary>
    private readonly HashSet<string> _gone = new();

    /// <summary>agent_id do subagente cuja execução acabou de pedir permissão.</summary>
    private string? _lastPreAgent;

    /// <summary>
    /// O subagente BLOQUEADO num prompt de permissão, fixado no evento de
    /// Notification — quem chamou por último.
    /// </summary>
    private string? _permissionAgent;

    /// <summary>
    /// Interrupção detectada. Os hooks não reportam, e SubagentStop não chega no
    /// próprio subagente — seus contadores ficariam presos em Trabalhando, e uma
    /// sessão principal sem nada em curso precisa de quem desbloqueie. Agentes
    /// ASSÍNCRONOS sobrevivem ao Esc, então não são tocados.
    /// </summary>
    public void Interrupted(DateTime now)
    {
        // Pronta, Concluida and Encerrada sessions have nothing to interrupt and keep their status
        // and Since.
        if (Status is not (SessionStatus.Trabalhando or SessionStatus.Aguardando)) return;

        // Drops only foreground entries (value false). The ToList copy is required because
        // removing from the dictionary while enumerating it directly throws.
        foreach (var sync in _agents.Where(a => !a.Value).Select(a => a.Key).ToList())
            _agents.Remove(sync);

        // With a background agent still tracked the session stays Trabalhando. For example, one
        // async and two sync agents leave a count of 1, so the status is Trabalhando rather than
        // Pronta.
        Set(_agents.Count > 0 ? SessionStatus.Trabalhando : SessionStatus.Pronta,
            WaitReason.Nenhum, now);
    }

    public void Apply(HookEvent e, DateTime now)
    {
        // Counted for every event, including unknown names that change nothing else.
        EventCount++;
        switch (e.Name)
        {
            case "SessionStart":
                // A compact restart keeps tracked agents and status. Any other source resets both.
                if (e.Source == "compact") break; // compactação não zera a sessão
                _agents.Clear();
                Set(SessionStatus.Pronta, WaitReason.Nenhum, now);
                break;
            case "UserPromptSubmit":
                LimitHit = false;
                Set(SessionStatus.Trabalhando, WaitReason.Nenhum, now);
                break;
            case "PreToolUse":
                // Overwritten on every PreToolUse, so a permission Notification is attributed to
                // the most recent caller, not to any earlier one.
                _lastPreAgent = e.FromSubagent ? e.AgentId : null;
                if (e.FromSubagent)
                {
                    // A entrada chega aqui, não no PostToolUse: registrar no
                    // PostToolUse perdia a tarefa inteira sempre que o Post daquele
                    // evento nunca chegava.
                    if (e.AgentId is { } agentId && !_gone.Contains(agentId)
                        && !_agents.ContainsKey(agentId))
                    {
                        _agents[agentId] = false;
                    }

                    // A subagent's activity never overrides a pending wait of the main session. It
                    // only wakes a session that is Pronta, Concluida or Encerrada.
                    if (Status is SessionStatus.Trabalhando or SessionStatus.Aguardando) break;
                    Set(SessionStatus.Trabalhando, WaitReason.Nenhum, now);
                    break;
                }

                if (e.Tool == "AskUserQuestion")
                    Set(SessionStatus.Aguardando, WaitReason.Pergunta, now);
                else if (e.Tool == "ExitPlanMode")
                    Set(SessionStatus.Aguardando, WaitReason.Plano, now);
                else Set(SessionStatus.Trabalhando, WaitReason.Nenhum, now);
                break;
            case "PostToolUse":
                // Only the main agent's Agent/Task result that names a launched agentId changes
                // tracking. A background launch stays tracked as true unless its SubagentStop
                // already arrived; any other launch is dropped, because that subagent finished
                // within the call.
                if (!e.FromSubagent && e.Tool is "Agent" or "Task" && e.Launched is { } id)
                {
                    if (e.AsyncAgent && !_gone.Contains(id)) _agents[id] = true;
                    else _agents.Remove(id);
                }

                if (e.FromSubagent)
                {
                    // Só a APROVAÇÃO — e do subagente que está bloqueado. Um
                    // PostToolUse de qualquer OUTRO subagente tampouco aprova o
                    // que está esperando.
                    if (Status == SessionStatus.Aguardando && Reason == WaitReason.Permissao
                        && e.AgentId is not null && e.AgentId == _permissionAgent)
                    {
                        Set(SessionStatus.Trabalhando, WaitReason.Nenhum, now);
                        break;
                    }

                    // Same rule as for PreToolUse: an unrelated subagent's result leaves a wait in
                    // place.
                    if (Status is SessionStatus.Trabalhando or SessionStatus.Aguardando) break;
                    Set(SessionStatus.Trabalhando, WaitReason.Nenhum, now);
                    break;
                }

                Set(SessionStatus.Trabalhando, WaitReason.Nenhum, now);
                break;
            case "Notification":
                switch (e.NotificationType)
                {
                    case "permission_prompt":
                        // Pins the prompt to whichever subagent sent the latest PreToolUse, or to
                        // null when the main agent did, so only that subagent's PostToolUse later
                        // counts as the approval.
                        _permissionAgent = _lastPreAgent;
                        Set(SessionStatus.Aguardando, WaitReason.Permissao, now);
                        break;
                    case "elicitation_dialog": Set(SessionStatus.Aguardando, WaitReason.Informacao, now); break;
                    case "idle_prompt":
                        // idle_prompt marks completion only from Trabalhando with no tracked
                        // subagents. In any other state it is ignored, so an idle notice never
                        // clears a wait.
                        if (Status == SessionStatus.Trabalhando && _agents.Count == 0)
                            Set(SessionStatus.Concluida, WaitReason.Nenhum, now);
                        break;
                }
                break;
            case "StopFailure":
                // É um Stop final: o agente terminou.
                LimitHit = e.Error == "rate_limit";
                // Same foreground sweep as Stop. Unlike Stop, the status always becomes Concluida
                // even while background agents remain.
                foreach (var sync in _agents.Where(a => !a.Value).Select(a => a.Key).ToList())
                    _agents.Remove(sync);
                Set(SessionStatus.Concluida, WaitReason.Nenhum, now);
                break;
            case "Stop":
                foreach (var sync in _agents.Where(a => !a.Value).Select(a => a.Key).ToList())
                    _agents.Remove(sync); // síncronos morrem com a vez
                // Background agents outlive the turn. For example, one remaining async agent keeps
                // the session Trabalhando instead of Concluida.
                Set(_agents.Count > 0 ? SessionStatus.Trabalhando : SessionStatus.Concluida,
                    WaitReason.Nenhum, now);
                break;
            case "SubagentStop":
                // Desmarca o agente que parou.
                if (e.AgentId is { } stopped)
                {
                    _agents.Remove(stopped);
                    // Remembered so a PreToolUse or PostToolUse arriving after the stop does not
                    // re-register this id.
                    _gone.Add(stopped);
                }
                break;
            case "SessionEnd":
                _agents.Clear();
                Set(SessionStatus.Encerrada, WaitReason.Nenhum, now);
                break;
        }
    }

    private void Set(SessionStatus status, WaitReason reason, DateTime now)
    {
        // Since changes only on a real status change. A change of Reason alone, such as Pergunta
        // to Plano, keeps the timestamp.
        if (status != Status) Since = now;   // ficar no mesmo status não reinicia o relógio
        Status = status;
        Reason = reason;
    }
}

/// <summary>Uma tarefa delegada a um subagente.</summary>
public sealed record DelegatedTask(
    string Id, string AgentType, string? Description, bool Background,
    TaskState State, int Files);

/// <summary>Um arquivo que a sessão escreveu, atribuído a quem o escreveu.</summary>
public sealed record EditedFile(string Path, IReadOnlyList<string> Authors);
