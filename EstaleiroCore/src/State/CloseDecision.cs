namespace Estaleiro.Core.State;

/// <summary>
/// O que o fechar faz — só a decisão, sem agir.
/// </summary>
public static class CloseDecision
{
    /// <summary>
    /// Only the tray behavior hides without asking. Any other behavior acts like quitting, so busy
    /// sessions still prompt.
    /// </summary>
    public static CloseAction OnWindowClose(CloseBehavior behavior, int busySessions) =>
        behavior != CloseBehavior.Bandeja
            ? OnQuit(busySessions)
            : CloseAction.Esconder;

    /// <summary>
    /// Any busy session, even one, asks first. Zero busy sessions closes directly.
    /// </summary>
    public static CloseAction OnQuit(int busySessions) =>
        busySessions > 0 ? CloseAction.Perguntar : CloseAction.Fechar;
}
