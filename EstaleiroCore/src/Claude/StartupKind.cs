namespace Estaleiro.Core.Claude;

/// <summary>
/// O que precisa ser decidido antes de mandar texto para uma sessão recém-criada.
/// </summary>
public enum StartupKind
{
    /// <summary>
    /// Startup decisions.
    /// </summary>
    Confianca,
    ImportsExternos
}
