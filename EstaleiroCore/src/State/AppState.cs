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
    /// Explicit values, though nothing stores the mode: SelfUpdate.Modo works it out on every run.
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

/// <summary>
/// O lugar destes projetos neste computador: as abas abertas e o uso de cada conta.
/// Guardado em <c>AppPaths.State</c> por um <c>JsonStore</c>.
/// </summary>
public sealed class AppState
{
    /// <summary>As abas abertas, na ordem.</summary>
    public List<OpenTab> Tabs { get; set; } = new();

    /// <summary>A aba selecionada.</summary>
    public Guid? Selected { get; set; }

    /// <summary>O último uso lido de cada conta, pelo nome.</summary>
    public Dictionary<string, Usage.UsageSnapshot> Uso { get; set; } = new();
}

/// <summary>Uma aba aberta, para reabrir na próxima vez. <c>Title</c> é o título dado pelo usuário.</summary>
public sealed record OpenTab(Guid SessionId, string ProjectDir, string? ConfigDir, string? Title, string? Agente,
    bool Persona, IReadOnlyList<Guid>? Sessoes);

/// <summary>Onde a janela ficou. Tudo nulo = ausente.</summary>
public sealed class JanelaPosicao
{
    public double? Esquerda { get; set; }
    public double? Topo { get; set; }
    public double? Largura { get; set; }
    public double? Altura { get; set; }
}
