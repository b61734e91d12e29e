using Estaleiro.Core;
using Estaleiro.Core.Secrets;
using Estaleiro.Shell;
using System.Windows;

namespace Estaleiro.Settings;

/// <summary>
/// What the Estaleiro asks the person when a session wants a secret it does not
/// hold: the value in a box of the shell, a confirmation when it asks to change
/// or remove one. The value never passes through the conversation.
/// </summary>
internal sealed class SecretsPrompt : ISecretsPrompt
{
    /// <summary>
    /// All dialogs are shown on this UI dispatcher, whatever thread the session calls from.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatch;
    /// <summary>
    /// Gives a tab's title for the prompt text; null means the sessions are named generically.
    /// </summary>
    private readonly Func<Guid?, string?> _titleOf;
    private readonly SemaphoreSlim _one = new(1, 1);

    public SecretsPrompt(System.Windows.Threading.Dispatcher ui, Func<Guid?, string?> titleOf)
    {
        _dispatch = ui;
        _titleOf = titleOf;
    }

    /// <summary>
    /// The cancellation token reaches the dialog, so an ended turn closes the box instead of
    /// leaving it open.
    /// </summary>
    public Task<string?> AskValueAsync(string name, string? reason, Guid? tab, CancellationToken ct) => One(ct, () =>
    {
        var who = _titleOf(tab);
        var asked = who is null ? $"Uma sessão pede o valor de {name}." : $"A sessão “{who}” pede o valor de {name}.";
        var why = reason is { Length: > 0 } ? "\n" + reason : "";
        var line = asked + why + "\nO valor vai direto para o cofre do Estaleiro, sem passar pela conversa.";
        return SecretDialog.Ask(Front(), name, replacing: false, context: line, ct: ct)?.Value;
    });

    /// <summary>
    /// Confirm gets no token: once on screen it stays until answered, though waiting for the queue
    /// still honours ct.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string action, Guid? tab, CancellationToken ct) => One(ct, () =>
    {
        var who = _titleOf(tab);
        var lead = who is null ? "" : $"Sessão “{who}”: ";
        return Dialogs.Confirm(Front(), title, lead + message, action, "Cancelar");
    });

    /// <summary>Only one secret request on screen at a time, whatever sessions ask.</summary>
    private async Task<T> One<T>(CancellationToken ct, Func<T> show)
    {
        // Cancelling while queued throws OperationCanceledException, so no dialog is ever shown
        // for that request.
        await _one.WaitAsync(ct);
        try { return await _dispatch.InvokeAsync(show).Task; }
        finally { _one.Release(); }
    }

    /// <summary>
    /// Restores and activates the main window first so a session's request is not hidden behind
    /// other apps.
    /// </summary>
    private static Window? Front()
    {
        var main = Application.Current.MainWindow;
        if (main is not null)
        {
            if (!main.IsVisible) main.Show();
            if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
            main.Activate();
        }
        // On top of the last visible window the main one owns, or else of the main window itself.
        return Application.Current.Windows.OfType<Window>()
            .LastOrDefault(w => w.IsVisible && !ReferenceEquals(w, main) && ReferenceEquals(w.Owner, main))
            ?? main;
    }
}
