namespace Estaleiro.Maps;

/// <summary>The map panel's states - inclusive classes on the panel body, one at a time (<c>webviews/app.css:1638-1685</c>).</summary>
public enum MapState
{
    /// <summary>
    /// Exactly one state applies at a time; Sem is the default value of the enum.
    /// </summary>
    Sem, Criando, Atualizando, Pronto, Falhou, SemGraphify,
}
