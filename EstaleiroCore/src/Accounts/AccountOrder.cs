namespace Estaleiro.Core.Accounts;

public static class AccountOrder
{
    /// <summary>Move uma conta para <paramref name="index"/>, dentro das contas normais.</summary>
    /// <remarks>
    /// O índice é entre as contas NORMAIS: o "padrão" fica de fora. Assim ele nunca cai no meio por
    /// descuido de cálculo. O retorno é a lista inteira, já com o "padrão" na frente, se houver: a
    /// sequência a gravar.
    /// </remarks>
    public static List<Account> MoveTo(IReadOnlyList<Account> contas, string name, int index)
    {
        List<Account> defaults = [.. contas.Where(a => a.IsDefault)];
        List<Account> normais = [.. contas.Where(a => !a.IsDefault)];

        int from = normais.FindIndex(a => string.Equals(a.Nome, name, StringComparison.OrdinalIgnoreCase));
        // An unknown name returns an unchanged copy, keeping defaults wherever they already were
        // rather than moving them to the front.
        if (from < 0) return [.. contas];

        Account conta = normais[from];
        normais.RemoveAt(from);
        // Clamping is against the list after removal, so an index of 99 among 3 normal accounts
        // puts it last, and a negative index puts it first.
        normais.Insert(Math.Clamp(index, 0, normais.Count), conta);

        return [.. defaults, .. normais];
    }
}
