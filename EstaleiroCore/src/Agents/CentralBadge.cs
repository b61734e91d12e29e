using Estaleiro.Core.Sessions;

namespace Estaleiro.Core.Agents;

/// <summary>
/// De onde vem a bolinha de cada botão central: o estado da sessão, e só com o processo vivo.
/// Sem processo ou com a sessão encerrada, não há bolinha.
/// </summary>
public static class CentralBadge
{
    public static CentralBadgeKind Of(SessionStatus status, WaitReason reason, bool alive)
    {
        // No process or a finished session always means no badge, whatever the wait reason says.
        if (!alive || status == SessionStatus.Encerrada) return CentralBadgeKind.Nenhum;
        // Any wait reason shows the waiting-for-you badge even when the status still says working.
        if (status == SessionStatus.Aguardando || reason != WaitReason.Nenhum)
            return CentralBadgeKind.EsperaVoce;
        return status == SessionStatus.Trabalhando ? CentralBadgeKind.Trabalhando : CentralBadgeKind.Nenhum;
    }
}
