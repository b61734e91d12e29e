using System.Collections.Generic;
using System.IO;
using System.Linq;
using Estaleiro.Core.Accounts;
using Estaleiro.Core.State;
using Estaleiro.Core.Usage;

namespace Estaleiro.Accounts;

/// <summary>
/// Shell side of the account registry: reads the persisted account list and answers
/// the tab strip, the lead autostart and the footer switcher.
/// </summary>
public sealed class AccountRuntime
{
    private JsonStore<AppSettings> _settings;
    private JsonStore<AppState> _state;
    private int _port;
    private string _key;

    public AccountRuntime(JsonStore<AppSettings> settings, JsonStore<AppState> state, int port, string key)
    {
        _settings = settings;
        _state = state;
        _port = port;
        _key = key;
        _defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
        // The book is rebuilt with a case-insensitive comparer, because the persisted dictionary
        // may not keep one and account names are matched ignoring case.
        _book = new Dictionary<string, UsageSnapshot>(_state.Read().Uso, StringComparer.OrdinalIgnoreCase);
        // MinValue makes the first throttled Save write at once.
        _saved = DateTimeOffset.MinValue;
    }

    /// <summary>Raised after anything that changes `Accounts`/`Active`: callers re-render.</summary>
    public event Action? Changed;

    public IReadOnlyList<Account> Accounts => _settings.Read().AllAccounts();
    public RotationLimits Limits => _settings.Read().Limites;

    public Account Active
    {
        get
        {
            var s = _settings.Read();
            var all = s.AllAccounts();
            return Rotation.ActiveOf(all, s.ContaAtiva);
        }
    }

    public Account? Find(string name) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Nome, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Trailing backslashes are ignored on both sides; a folder that matches no account maps to the
    /// first account, so the list is expected to be non-empty.
    /// </summary>
    public Account ForConfigDir(string configDir) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Pasta?.TrimEnd('\\'), configDir?.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase)) ?? Accounts[0];

    // --- launch preparation ------------------------------------------------------------------

    /// <summary>
    /// Puts an account folder in its operational state before the agent process reads it:
    /// join the shared config tree (an existing account junctions what the folder lacks and
    /// copies `.credentials.json`; a fresh account copies the whole tree) and, unless a process
    /// already lives there, redo the identity sync + user-settings merge. The settings.json
    /// Estaleiro injects through <c>--settings</c> carries the sl dir and the connect-hook
    /// coordinates every tab reads per read, so switching accounts never rewrites another
    /// folder's settings. Returns that file's path for the tab's --settings argument.
    /// </summary>
    public string PrepareForLaunch(Account a, bool accountHasLiveProcess)
    {
        // A lost copy-fallback source downgrades the account's marker and the rewrite next
        // launch finishes the join; clones stay switchable meanwhile.
        if (!a.IsDefault)
        {
            // Only non-default accounts get a folder of their own to prepare; Default always uses
            // its folder as it is.
            AccountFolder.Prepare(a.Pasta!, _defaultDir, a.Perfil);
            // A running process already reads these files, so identity and settings are left alone
            // while it is alive.
            if (!accountHasLiveProcess)
            {
                // The identity of Default goes in as it is from Anthropic, and the extras
                // (MCP, onboarding flags) survive the overwrite of the account's old copy.
                ClaudeJson.Sync(ClaudeJson.PathFor(Account.Default()), ClaudeJson.PathFor(a));
                MergeUserSettings(a);
            }
        }
        // Written on every launch, Default included, so the port and key always match this
        // session.
        var file = AppPaths.SettingsFor(a);
        AccountSettings.Write(file, a, _port, _key);
        return file;
    }

    private void MergeUserSettings(Account a)
    {
        // Keys the user's Default settings.json changed since the last launch come in,
        // the rest stays intact; when the user edited the account's copy since then, it wins.
        var own = Path.Combine(a.Pasta!, "settings.json");
        var current = ReadText(own);
        var merged = AccountSettings.MergeIntoAccount(current, ReadText(Path.Combine(_defaultDir, "settings.json")));
        // Skipping equal text avoids touching the file's timestamp, which the merge uses to tell
        // user edits apart.
        if (merged != current) AccountSettings.WriteText(own, merged); // first launch writes the copy
    }

    private static string? ReadText(string file)
    {
        try { return File.Exists(file) ? File.ReadAllText(file) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // --- usage book & rotation ---------------------------------------------------------------

    private readonly Dictionary<string, UsageSnapshot> _book;
    private readonly string _defaultDir;
    private DateTimeOffset _saved;
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(30);

    public UsageSnapshot Usage(string account) => UsageBook.Current(_book, account, DateTimeOffset.Now);

    /// <summary>Merges a StatusLine snapshot from an account's own data dir (stamps from
    /// hosts we no longer trust never overwrite this one) and refreshes the UI.</summary>
    public void Record(string account, UsageSnapshot u)
    {
        // A missing entry reaches Merge as null (the type's default), so the first snapshot for an
        // account starts a fresh entry.
        _book[account] = UsageBook.Merge(_book.GetValueOrDefault(account), u);
        // Snapshots arrive often, so these saves are throttled to one every 30 seconds; a limit
        // hit forces the save.
        Save(force: false);
        Changed?.Invoke();
    }

    /// <summary>A row's terminal hit its limit (pty evidence): rotate and refresh.</summary>
    public void LimitHit(string account)
    {
        _book[account] = Rotation.MarkLimitHit(_book.GetValueOrDefault(account), DateTimeOffset.Now);
        Save(force: true);
        Changed?.Invoke();
    }

    /// <summary>The account's own account-uuid, or null when none of its folder copies can be
    /// read (the marker wins there: a listed account is at least presumed Claude's).</summary>
    private static string? CurrentUuid(Account a) =>
        ClaudeJson.Identity(ClaudeJson.PathFor(a))?.AccountUuid;

    private static bool Usable(Account a) => AccountIdentities.IsUsable(a, CurrentUuid);

    /// <summary>
    /// The account a tab resolves for at pty spawn: its own choice while switchable
    /// and unexhausted (a profile-named account always counts as switchable - it counted before
    /// this feature too), else the first rotation candidate whose folder holds an active Claude
    /// identity; no usable account anywhere: the launcher falls back to Default.
    /// </summary>
    public Account ResolveForTab(string name)
    {
        var choice = Rotation.Resolve(Accounts, name);
        // A choice that is missing or not usable falls through to rotation.
        if (choice is not null && Usable(choice)) return choice;
        return Rotate() ?? Active;
    }

    public bool IsExhausted(string account) => Rotation.IsExhausted(_book.GetValueOrDefault(account), Limits, DateTimeOffset.Now);

    /// <summary>
    /// Make sure the active account can still be used; if not, switch to the next exhausted-free,
    /// switchable one and persist that as active. Returns the (possibly new) active account.
    /// </summary>
    public Account Rotate()
    {
        var current = Active;
        // The active account is kept while it is not exhausted, even if other accounts have more
        // headroom.
        if (!IsExhausted(current.Nome)) return current;
        var next = Rotation.Next(Accounts, _book, Limits, DateTimeOffset.Now, Usable);
        if (next is not null && !string.Equals(next.Nome, current.Nome, StringComparison.OrdinalIgnoreCase))
        {
            // Only persisted and announced when the account actually changes.
            _settings.Update(s => s.ContaAtiva = next.Nome);
            Changed?.Invoke();
        }
        // Next may be null when every account is exhausted or unusable, and that null is returned
        // here despite the non-null type.
        return next!;
    }

    /// <summary>The next safe, switchable account after <paramref name="account"/> (for routing a failed one elsewhere).</summary>
    public Account? NextAfter(string account) =>
        Rotation.Next(Accounts.Where(a => !string.Equals(a.Nome, account, StringComparison.OrdinalIgnoreCase)).ToList(),
                      _book, Limits, DateTimeOffset.Now, Usable);

    /// <summary>When the rotation blocks: the first reset among the exhausted, for user guidance.</summary>
    public DateTimeOffset? FirstReset() => Rotation.FirstReset(Accounts, _book, Limits, DateTimeOffset.Now);

    /// <summary>
    /// Pair each named account's identity against its live folder (account-uuid, falling back
    /// to email+org); a mismatch clears it back to "unknown" until the session is re-bound.
    /// Returns the accounts whose identity no longer matches the folder.
    /// </summary>
    public IReadOnlyList<string> CheckIdentities()
    {
        IReadOnlyList<string> changed = Array.Empty<string>();
        // The lambda runs inside Update, which fills the captured result; if it never runs, the
        // empty array is returned.
        _settings.Update(s => changed = AccountIdentities.Check(s.Contas, CurrentUuid));
        return changed;
    }

    public void Save(bool force)
    {
        // A throttled Save does not move _saved, so the next Save after the window still writes.
        if (!force && DateTimeOffset.Now - _saved < SaveEvery) return;
        _saved = DateTimeOffset.Now;
        // UsageSnapshot instances are immutable; copy the book so the callback stands alone.
        var copy = new Dictionary<string, UsageSnapshot>(_book, StringComparer.OrdinalIgnoreCase);
        _state.Update(s => s.Uso = copy);
    }
}
