#nullable disable
namespace Estaleiro.Core.Agents;

/// Vínculos persona → pastas de projeto.
///
/// A chave é o nome da persona, sem diferença de maiúsculas (o Windows e o macOS tratam a
/// pasta "comercial" e "Comercial" como a mesma).
public static class PersonaLinks
{
    static string Norm(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');

    static bool Same(string a, string b) => string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);

    public static bool IsLinked(IReadOnlyDictionary<string, List<string>> map, string persona, string projectDir)
    {
        var dirs = Lookup(map, persona);
        return dirs != null && dirs.Any(d => Same(d, projectDir));
    }

    /// Vincula (idempotente).
    public static void Link(Dictionary<string, List<string>> map, string persona, string projectDir)
    {
        var dirs = Lookup(map, persona);
        // A new persona key gets an empty list that is filled in just below.
        if (dirs == null) map[persona] = dirs = new();
        if (!dirs.Any(d => Same(d, projectDir))) dirs.Add(Norm(projectDir));
    }

    public static void Unlink(Dictionary<string, List<string>> map, string persona, string projectDir)
    {
        var dirs = Lookup(map, persona);
        if (dirs == null) return;
        dirs.RemoveAll(d => Same(d, projectDir));
        // Empty lists are dropped, so a persona with no links has no key.
        if (dirs.Count == 0) Remove(map, persona);
    }

    /// Renomeia a chave do vínculo junto com a persona na biblioteca.
    public static void Rename(Dictionary<string, List<string>> map, string from, string to)
    {
        // The renamed key keeps the new name's case. Any differently cased old keys are all
        // removed.
        var dirs = Lookup(map, from);
        if (dirs == null) return;
        Remove(map, from);
        map[to] = dirs;
    }

    public static void Remove(Dictionary<string, List<string>> map, string persona)
    {
        // Removes every key that differs only in case, not just the first match.
        foreach (var key in map.Keys.Where(k => string.Equals(k, persona, StringComparison.OrdinalIgnoreCase)).ToList())
            map.Remove(key);
    }

    /// <summary>
    /// Returns the first key that matches ignoring case, or null when none does.
    /// </summary>
    static List<string> Lookup(IReadOnlyDictionary<string, List<string>> map, string persona) =>
        map.FirstOrDefault(kv => string.Equals(kv.Key, persona, StringComparison.OrdinalIgnoreCase)).Value;
}
