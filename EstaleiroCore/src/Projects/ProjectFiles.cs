using System.Text.Json;

namespace Estaleiro.Core.Projects;

/// <summary>A plugin named in a project's <c>enabledPlugins</c>, on or off.</summary>
public sealed record PluginState(string Name, bool Enabled);

/// <summary>
/// What a project folder holds for its sessions: the projects of a scanned tree, the skills and
/// plugins in <c>.claude</c>, and the first line of its CLAUDE.md. Read only.
/// </summary>
public static class ProjectFiles
{
    /// <summary>Every project of the tree, in pre-order, the root included when it is one.</summary>
    public static IEnumerable<ProjectNode> Projects(ProjectNode tree)
    {
        if (tree.IsProject) yield return tree;
        foreach (var child in tree.Children)
            foreach (var project in Projects(child))
                yield return project;
    }

    /// <summary>
    /// Names of the folders in <c>.claude/skills</c> that hold a SKILL.md (the folder is what the
    /// skill card deletes), dot folders skipped, sorted ignoring case.
    /// </summary>
    public static IReadOnlyList<string> Skills(string dir)
    {
        var skills = Path.Combine(dir, ".claude", "skills");
        try
        {
            if (!Directory.Exists(skills)) return [];
            return Directory.EnumerateDirectories(skills)
                .Where(d => !Path.GetFileName(d).StartsWith('.') && File.Exists(Path.Combine(d, "SKILL.md")))
                .Select(d => Path.GetFileName(d))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>The plugins the project turns on: <c>enabledPlugins</c> entries whose value is true.</summary>
    public static IReadOnlyList<string> Plugins(string dir) =>
        ReadPluginStates(dir, out _).Where(p => p.Enabled).Select(p => p.Name).ToList();

    /// <summary>
    /// First line of <c>CLAUDE.md</c>, trimmed and without leading '#', skipping blank lines and
    /// "---"; null when the file is missing or unreadable.
    /// </summary>
    public static string? FirstLine(string dir)
    {
        try
        {
            return File.ReadLines(Path.Combine(dir, "CLAUDE.md"))
                .Select(l => l.Trim().TrimStart('#').Trim())
                .FirstOrDefault(l => l.Length > 0 && l != "---");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Every entry of <c>enabledPlugins</c> in <c>.claude/settings.json</c>. A missing file gives
    /// an empty list and no error; a file that can't be read, is not JSON, or whose root or
    /// <c>enabledPlugins</c> is not an object gives an empty list and an error.
    /// </summary>
    public static IReadOnlyList<PluginState> ReadPluginStates(string dir, out string? error)
    {
        error = null;
        var file = Path.Combine(dir, ".claude", "settings.json");
        try
        {
            if (!File.Exists(file)) return [];
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new JsonException();
            if (!root.TryGetProperty("enabledPlugins", out var plugins)) return [];
            if (plugins.ValueKind != JsonValueKind.Object) throw new JsonException();
            return plugins.EnumerateObject()
                .Select(p => new PluginState(p.Name, p.Value.ValueKind == JsonValueKind.True))
                .ToList();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // The project page lists this under Skills and plugins by the word "settings".
            error = "não deu para ler os plugins do .claude\\settings.json";
            return [];
        }
    }
}
