namespace Estaleiro.Core.Secrets;

/// <summary>
/// O pedido de um segredo ao usuário, ou de uma confirmação.
/// </summary>
public interface ISecretsPrompt
{
    /// <summary>
    /// Returns null when the user gives no value.
    /// </summary>
    Task<string?> AskValueAsync(string name, string reason, Guid? tab, CancellationToken ct);

    /// <summary>
    /// True only when the user accepts the action.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string action, Guid? tab, CancellationToken ct);
}
