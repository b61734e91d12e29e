namespace Estaleiro.Core.Browser;

/// <summary>
/// What to do with an intercepted CDP command.
/// </summary>
public enum CdpAction { Forward, CreatePage, ClosePage, IgnoreClose }

/// <summary>
/// Como o cliente fala com o navegador da máquina: subir a instância e criar ou fechar abas.
/// </summary>
public interface IBrowserBackend
{
    /// <summary>
    /// Garante a instância e devolve a porta CDP do browser. Idempotente.
    /// </summary>
    Task<int> EnsureStartedAsync();

    /// <summary>Devolve o id do alvo criado.</summary>
    Task<string> CreatePageAsync(string url);

    /// <summary>Fecha o alvo indicado, se ainda existir. Devolve se deu certo.</summary>
    Task<bool> ClosePageAsync(string targetId);

    /// <summary>O alvo oculto do próprio cliente, quando o backend o tem.</summary>
    string? HiddenTargetId { get; }

    /// <summary>O contexto criado pelo cliente, quando o backend o tem.</summary>
    string? DefaultContextId { get; }
}
