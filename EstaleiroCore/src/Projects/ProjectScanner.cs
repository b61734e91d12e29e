namespace Estaleiro.Core.Projects;

/// <summary>
/// Walks a folder down to a given depth and keeps the folders that are projects, or that lead to
/// one (the same walk Doca uses for its sidebar, without run/debug commands).
/// </summary>
public static class ProjectScanner
{
    /// <summary>
    /// Names compared ignoring case; these folders are never descended into, which keeps build
    /// output and dependency caches out of the tree.
    /// </summary>
    static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "build", "dist", "out", "target",
        "coverage", "packages", "__pycache__", "venv", "env", "Pods", "DerivedData",
    };

    /// <summary>
    /// The tree under <paramref name="root"/>, or null when the folder does not exist. The root is
    /// depth 0 and is always kept; a folder at <paramref name="maxDepth"/> is still inspected but
    /// its subfolders are not.
    /// </summary>
    public static ProjectNode? Scan(string root, int maxDepth) =>
        Directory.Exists(root) ? Scan(root, 0, maxDepth, isRoot: true) : null;

    static ProjectNode? Scan(string dir, int depth, int maxDepth, bool isRoot = false)
    {
        var kids = new List<ProjectNode>();
        // Children are scanned before this folder is checked, because a plain folder is kept only
        // if some descendant is a project.
        if (depth < maxDepth)
            foreach (var sub in SubDirs(dir))
                if (Scan(sub, depth + 1, maxDepth) is { } child) kids.Add(child);

        var isProject = IsProject(dir);
        if (!isProject && kids.Count == 0 && !isRoot) return null;

        // Leaves sort before folders that have children (false sorts before true), then by name
        // ignoring case.
        kids.Sort((a, b) => (a.Children.Count > 0).CompareTo(b.Children.Count > 0) switch
        {
            0 => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
            var c => c,
        });

        var leaf = Path.GetFileName(dir);
        // Path.GetFileName of a drive root is empty, so it falls back to the full path as its name.
        return new ProjectNode(leaf is { Length: > 0 } ? leaf : dir, dir, isProject, kids);
    }

    static IEnumerable<string> SubDirs(string dir)
    {
        try
        {
            // ToList runs the enumeration inside the try; reparse points are excluded, which stops
            // junction loops.
            return new DirectoryInfo(dir).EnumerateDirectories()
                .Where(d => !d.Name.StartsWith('.') && !Skip.Contains(d.Name) &&
                            (d.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                .Select(d => d.FullName)
                .ToList();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { return []; }
    }

    /// <summary>
    /// Any project marker: a .NET project or solution, pubspec.yaml, package.json, a Python
    /// project, platformio.ini, a compose file, or ".git" (a folder, or a file in worktrees and
    /// submodules).
    /// </summary>
    static bool IsProject(string dir)
    {
        bool Has(string name) => File.Exists(Path.Combine(dir, name));
        return HasAny(dir, "*.csproj") || HasAny(dir, "*.sln")
            || Has("pubspec.yaml") || Has("package.json")
            || Has("pyproject.toml") || Has("requirements.txt")
            || Has("platformio.ini")
            || Has("docker-compose.yml") || Has("docker-compose.yaml") || Has("compose.yaml")
            || Directory.Exists(Path.Combine(dir, ".git")) || Has(".git");
    }

    static bool HasAny(string dir, string pattern)
    {
        try { return Directory.EnumerateFiles(dir, pattern, new EnumerationOptions { IgnoreInaccessible = true }).Any(); }
        catch (IOException) { return false; }
    }
}
