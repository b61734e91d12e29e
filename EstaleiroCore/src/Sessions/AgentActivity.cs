namespace Estaleiro.Core.Sessions;

/// <summary>
/// O que cada agente está fazendo agora — a verdade que a barra lateral mostra.
///
/// Camada: core, sem WinForms. Junta pelo nome do agente.
/// </summary>
public sealed record AgentActivity(int Acting, IReadOnlyList<string> Tasks)
{
    /// <summary>O que aparece ao lado do nome; <c>null</c> quando não há tarefa.</summary>
    public string? Doing => Acting switch
    {
        > 1 => Tasks.FirstOrDefault() is { } t ? $"{Acting} em paralelo · {t}" : $"{Acting} em paralelo",
        _ => Tasks.FirstOrDefault(),
    };

    /// <summary>
    /// Junta o que as sessões viram, por nome — independe da aba.
    /// </summary>
    public static IReadOnlyDictionary<string, AgentActivity> Of(
        IEnumerable<(string Label, IReadOnlyList<Actor> Actors)> sessions)
    {
        var acc = new Dictionary<string, (int Acting, List<string> Tasks)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (label, actors) in sessions)
            foreach (var a in actors)
                if (a.Acting && (a.Name ?? label) is { } name)
                {
                    // The task list is created once per name and shared by later tuples, so tasks
                    // from every session pile up together.
                    if (!acc.TryGetValue(name, out var s)) s = (0, []);
                    // An acting actor with no task still counts toward Acting. Doing may then show
                    // "2 em paralelo" with no task text.
                    if (a.Task is { } task) s.Tasks.Add(task);
                    // Actors with no name take the session label, so unnamed actors in sessions
                    // with the same label merge into one entry.
                    acc[name] = (s.Acting + 1, s.Tasks);
                }

        // Names differing only in case merge into the first spelling seen.
        return acc.ToDictionary(p => p.Key, p => new AgentActivity(p.Value.Acting, p.Value.Tasks),
            StringComparer.OrdinalIgnoreCase);
    }
}
