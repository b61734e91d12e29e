namespace Estaleiro.Core.State;

/// <summary>
/// Window close choices.
/// </summary>
public enum CloseAction { Fechar, Esconder, Perguntar }

public enum CloseBehavior { Fechar, Bandeja }

public enum GlassKind { Acrilico, Mica, Desligado }

/// <summary>Operação da troca do plug-in.</summary>
public enum ModoAtualizacao
{
    /// <summary>
    /// Explicit values, presumably persisted, so renumbering would change what saved settings mean.
    /// </summary>
    Desligado = 0,

    Clone = 1,

    Canal = 2,
}

public enum SessionView { Conversa, Terminal }

/// <summary>
/// Wallpaper anchor positions.
/// </summary>
public enum WallpaperAlign
{
    Centro,
    CimaEsquerda,
    Cima,
    CimaDireita,
    Esquerda,
    Direita,
    BaixoEsquerda,
    Baixo,
    BaixoDireita,
}

public enum WallpaperStretch { Preencher, Ajustar, Esticar, Nenhum }
