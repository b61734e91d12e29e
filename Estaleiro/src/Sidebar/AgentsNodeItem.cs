namespace Estaleiro.Sidebar;

/// <summary>Sub-nó de Agentes dentro da sessão: marcador inerte de presença, não pasta de verdade.</summary>
public sealed record AgentsNodeItem(string ProjectDir, int Count)
{
    /// <summary>
    /// Count 3 reads "Agentes (3)".
    /// </summary>
    public string Label => $"Agentes ({Count})";
}
