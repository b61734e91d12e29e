namespace Estaleiro.Sidebar;

/// <summary>Filho fantasma para a seta aparecer antes de expandir.</summary>
public sealed class Placeholder
{
    /// <summary>
    /// One shared instance is enough, since it carries no state and is always removed by the first
    /// reload.
    /// </summary>
    public static readonly Placeholder Instance = new();
}
