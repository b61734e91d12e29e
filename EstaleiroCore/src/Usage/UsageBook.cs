namespace Estaleiro.Core.Usage;

/// The account book: one row per account name, the latest reading only.
///
/// Normally a reading is the fresher used_percentage for the same window. The one exception is a
/// five-hour window saved at 100%: it is kept until a reading arrives at or after its reset.
public static class UsageBook
{
  /// The book's name for the default account.
  public const string DefaultAccount = "padrão";

  /// The latest reading for an account, kept alive: each window whose moment has passed is what
  /// the machine did while Estaleiro was away (0%), until a tab has read the real thing again.
  /// Compared without caring about capital letters, so a login name typed with a capital never
  /// splits one account into two rows.
  public static UsageSnapshot? Current(IReadOnlyDictionary<string, UsageSnapshot> book, string account, DateTimeOffset now)
  {
    // If two keys differ only by case, the first one enumerated wins.
    var u = book.FirstOrDefault(kv => string.Equals(kv.Key, account, StringComparison.OrdinalIgnoreCase)).Value;
    return u is null ? null : Fresh(u, now);
  }

  /// Both of a reading's windows, anchored on the clock: one that has passed is what happened while
  /// Estaleiro was away (0%), until a tab reads the real window again.
  public static UsageSnapshot Fresh(UsageSnapshot u, DateTimeOffset now)
  {
    return u with { FiveHour = Fresh(u.FiveHour, now), Week = Fresh(u.Week, now) };
  }

  /// One reading per account. A fresh window wins whenever it carries one, and otherwise the older
  /// card's window survives underneath. The one exception: a saved five-hour window at 100% whose
  /// reset is still later than the fresh reading is kept instead of whatever the fresh one says.
  public static UsageSnapshot Merge(UsageSnapshot? old, UsageSnapshot fresh)
  {
    if (old is null) return fresh;
    // A saved 100% five-hour window outlives a fresh reading taken before its reset, e.g. saved at
    // 100% resetting 14:00, fresh reading at 13:30 showing 40% keeps the 100%.
    var five = old.FiveHour is { UsedPct: >= 100, ResetsAt: var reset } saved && reset > fresh.At ? saved
      : fresh.FiveHour ?? old.FiveHour;
    // A fresh reading missing a window keeps the old card's window instead of dropping it.
    return fresh with { FiveHour = five, Week = fresh.Week ?? old.Week };
  }

  /// One tab's reading, completed by the account's: the account's windows win where it has them,
  /// and the tab's fill in the rest.
  public static UsageSnapshot? ForTab(UsageSnapshot? account, UsageSnapshot? tab)
  {
    // With both present, the account's windows override the tab's; the tab still supplies every
    // other field.
    return account is null ? tab : tab is null ? account
      : tab with { FiveHour = account.FiveHour ?? tab.FiveHour, Week = account.Week ?? tab.Week };
  }

  private static Quota? Fresh(Quota? q, DateTimeOffset now)
  {
    // A reset at exactly now already counts as passed and reads 0%.
    return q is { } a && a.ResetsAt <= now ? a with { UsedPct = 0 } : q;
  }
}
