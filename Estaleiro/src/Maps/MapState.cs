namespace Estaleiro.Maps;

/// <summary>The map panel's states, one at a time.</summary>
public enum MapState
{
    /// <summary>
    /// Exactly one state applies at a time; Sem is the default value of the enum.
    /// </summary>
    Sem, Criando, Atualizando, Pronto, Falhou, SemGraphify,
}
