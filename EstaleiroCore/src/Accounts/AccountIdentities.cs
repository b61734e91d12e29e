namespace Estaleiro.Core.Accounts;

/// <summary>Identidade (account.uuid do .claude.json) de cada conta — a 2ª camada de
/// checagem de quem está logado.</summary>
public static class AccountIdentities
{
    /// <summary>Confere o uuid lido agora de cada conta com o gravado. <c>null</c> = sem
    /// conclusão: nada muda. Primeira leitura grava a identidade; identidade diferente numa
    /// conta ativa a desativa. Devolve os nomes das contas desativadas.</summary>
    public static IReadOnlyList<string> Check(IEnumerable<Account> accounts, Func<Account, string?> currentUuid)
    {
        var desativadas = new List<string>();
        // The default account is never checked or deactivated.
        foreach (var a in accounts.Where(a => !a.IsDefault))
        {
            var uuid = currentUuid(a);
            // A null reading never overwrites the stored uuid or changes activation, so an
            // unreadable file cannot lock an account out.
            if (uuid is null) continue;               // ilegível/ausente/vazio → sem conclusão
            if (a.AccountUuid is null)
            {
                a.AccountUuid = uuid;                 // grava — primeira leitura
            }
            else if (a.AccountUuid != uuid && a.Ativa)
            {
                a.Ativa = false;
                desativadas.Add(a.Nome);
            }
        }
        return desativadas;
    }

    /// <summary>Reativação explícita — a ação "reativar" da grade. A identidade é alinhada
    /// de imediato ao uuid lido agora, quando há.</summary>
    public static void Reactivate(Account a, string? currentUuid)
    {
        a.Ativa = true;
        // A null reading keeps the old uuid, so the next Check compares against it again.
        if (currentUuid is not null) a.AccountUuid = currentUuid;     // atual manda sempre
    }

    /// <summary>Pode participar da operação: é o padrão ou tem identidade legível agora.</summary>
    public static bool IsUsable(Account a, Func<Account, string?> currentUuid) =>
        a.IsDefault || currentUuid(a) is not null;
}
