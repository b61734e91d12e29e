namespace Estaleiro.Core.State;

/// <summary>
/// As abas cuja pasta ainda existe e que não se repetem.
///
/// Camada: core, sem WinForms.
/// </summary>
public static class Restore
{
    /// <summary>
    /// Keeps the saved order. Tabs whose folder is gone are skipped before their session id is
    /// recorded, so they never shadow a later tab with the same id.
    /// </summary>
    public static IReadOnlyList<OpenTab> Restorable(AppState state, Func<string, bool> dirExists)
    {
        var seen = new HashSet<Guid>();
        // The directory check runs first, and only surviving tabs reach seen.Add.
        return state.Tabs.Where(t => dirExists(t.ProjectDir) && seen.Add(t.SessionId)).ToList();
    }
}
