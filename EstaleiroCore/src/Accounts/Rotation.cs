using Estaleiro.Core.Usage;

namespace Estaleiro.Core.Accounts;

/// <summary>
/// Matemática, sem relógio nem estado: quando uma conta está esgotada e qual entra no lugar.
/// </summary>
public static class Rotation
{
    public static bool IsExhausted(UsageSnapshot? usage, RotationLimits limits, DateTimeOffset now)
    {
        // Stale data counts as no data, and no data is never exhausted.
        UsageSnapshot? fresh = Fresh(usage, now);
        // Strictly greater than: usage exactly at the limit, e.g. 90 with a limit of 90, still
        // counts as usable. A null percentage compares false.
        return fresh?.FiveHour?.UsedPct > limits.FiveHourPct
            || fresh?.Week?.UsedPct > limits.WeekPct;
    }

    /// <summary>Conta ativa menos gasta que ainda não atingiu limite. Nula em falha total.</summary>
    /// <remarks>
    /// O gasto é o de <b>hoje</b> (dado de outro dia não conta como o de agora), sempre a semanal:
    /// a referência é não esgotar a semana.
    /// </remarks>
    public static Account? Next(
        IReadOnlyList<Account> accounts, IReadOnlyDictionary<string, UsageSnapshot> book,
        RotationLimits limits, DateTimeOffset now, Func<Account, bool>? usable = null)
    {
        Account? best = null;
        // Only a strictly lower usage replaces the best, so on ties the earlier account in the
        // list wins.
        double bestUsed = double.MaxValue;
        foreach (Account a in accounts)
        {
            if (!a.Ativa) continue;
            if (usable is not null && !usable(a)) continue; // sem login/token que valha: fora da roda
            UsageSnapshot? u = UsageBook.Current(book, a.Nome, now); // dado velho não conta
            if (IsExhausted(u, limits, now)) continue;
            // An account without today's data scores 0 and beats any account with recorded use.
            double used = u?.Week?.UsedPct ?? 0;  // sem dado de hoje: conta como sem uso, cai no desempate de ordem
            if (used < bestUsed) { best = a; bestUsed = used; }
        }
        return best;
    }

    /// <summary>A conta ativa com esse nome; senão a primeira ativa; senão a primeira.</summary>
    public static Account? ActiveOf(IReadOnlyList<Account> accounts, string name)
        => Resolve(accounts, name) ?? accounts.FirstOrDefault(a => a.Ativa) ?? accounts[0];

    /// <summary>
    /// A conta com esse nome <b>entre as ativas</b>. Inativa não é escolhida em login nenhum:
    /// <see cref="Next"/> pula as inativas, e a recusa daqui é a mesma regra.
    /// </summary>
    public static Account? Resolve(IReadOnlyList<Account> accounts, string name)
        => accounts.FirstOrDefault(a => a.Ativa
                                        && string.Equals(a.Nome, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Conta escolhível com esse nome, <b>inclusive inativa</b>: o "Iniciar como".
    /// </summary>
    public static Account? ForLogin(IReadOnlyList<Account> accounts, string name)
        => accounts.FirstOrDefault(a => !a.IsDefault && string.Equals(a.Nome, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Hora do próximo reset entre as ativas esgotadas (espera da falha total).</summary>
    public static DateTimeOffset? FirstReset(
        IReadOnlyList<Account> accounts, IReadOnlyDictionary<string, UsageSnapshot> book,
        RotationLimits limits, DateTimeOffset now)
    {
        DateTimeOffset? best = null;
        foreach (Account a in accounts.Where(a => a.Ativa))
        {
            UsageSnapshot? u = UsageBook.Current(book, a.Nome, now); // sem dado de hoje, não há o que esperar
            DateTimeOffset? r = null;
            // When both windows are over the limit, the later reset counts, because the account
            // stays blocked until both clear.
            if (u?.FiveHour is { } f && f.UsedPct > limits.FiveHourPct) r = Max(r, f.ResetsAt);
            if (u?.Week is { } w && w.UsedPct > limits.WeekPct) r = Max(r, w.ResetsAt);
            // Across accounts the earliest of those resets is kept; null means no active account
            // has a known exhausted window.
            if (r is { } rr && (best is null || rr < best.Value)) best = rr;
        }
        return best;
    }

    /// <summary>Registra limite estourado numa conta (o Claude avisou). Marca a sessão cheia até o reset.</summary>
    public static UsageSnapshot MarkLimitHit(UsageSnapshot? usage, DateTimeOffset now)
    {
        // Keeps the known five-hour reset if it is still in the future; otherwise it guesses one
        // hour from now.
        DateTimeOffset reset = usage?.FiveHour is { } f && f.ResetsAt > now ? f.ResetsAt : now.AddHours(1);
        Quota hit = new(100, reset);
        // Only the five-hour window is forced to 100; the weekly data is left as it was.
        return usage is not null ? usage with { FiveHour = hit, At = now }
            : new UsageSnapshot(null, null, hit, null, now);
    }

    // Um dado guardado ANTES de virar o dia é conta antiga: devolve null (sem dado) em vez dele.
    private static UsageSnapshot? Fresh(UsageSnapshot? u, DateTimeOffset now)
        => u is { } ? UsageBook.Fresh(u, now) : null;

    private static DateTimeOffset Max(DateTimeOffset? a, DateTimeOffset b) => a is { } x && x > b ? x : b;
}
