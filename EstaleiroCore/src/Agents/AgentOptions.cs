/*
 * Holds the fixed choice lists for the model and effort pickers, each starting with a null-valued
 * default, and maps a stored value to its index in the list, trimmed and compared
 * case-insensitively.
 */
using System;
using System.Collections.Generic;

namespace Estaleiro.Core.Agents;

public static class AgentOptions
{
    public static readonly IReadOnlyList<AgentOption> Models =
    [
        new(null, "Herdar da sessão"),
        new("haiku", "Haiku"),
        new("sonnet", "Sonnet"),
        new("opus", "Opus"),
    ];

    public static readonly IReadOnlyList<AgentOption> Efforts =
    [
        new(null, "Padrão"),
        new("low", "Baixo"),
        new("medium", "Médio"),
        new("high", "Alto"),
        new("xhigh", "Muito alto"),
        new("max", "Máximo"),
    ];

    public static int ModelPosition(string? value) => Position(Models, value, true);

    public static int EffortPosition(string? value) => Position(Efforts, value, false);

    private static int Position(IReadOnlyList<AgentOption> list, string? value, bool acceptInherit)
    {
        var target = value?.Trim();
        // Null or blank picks the default at 0; only the model list also accepts "inherit" there,
        // so EffortPosition("inherit") gives -1.
        if (string.IsNullOrEmpty(target) || acceptInherit && target.Equals("inherit", StringComparison.OrdinalIgnoreCase))
            return 0;
        // Starts at 1 because the default entry at 0 has a null Value.
        for (var i = 1; i < list.Count; i++)
            if (string.Equals(list[i].Value, target, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
}
