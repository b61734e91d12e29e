namespace Estaleiro.Core.Agents;

/// <summary>Um subagente tal como aparece num menu, e a pasta de onde veio.</summary>
public sealed record AgentEntry(AgentDefinition Def, AgentScope Scope, string Path);

/// <summary>
/// Junta os subagentes por esta ordem: <b>persona → projeto → global</b>. As personas entram se estiverem ligadas ao projeto; um global com o nome de um do projeto fica de fora.
/// </summary>
public static class AgentCatalog
{
    public static string ProjectAgentsDir(string projectDir)
        => Path.Combine(projectDir, ".claude", "agents");

    /// <summary>
    /// The list is in menu order: linked personas first, then project agents, then globals whose
    /// name no project agent uses, compared ignoring case.
    /// </summary>
    public static IReadOnlyList<AgentEntry> For(string projectDir, string globalDir, PersonaStore personas,
        IReadOnlyDictionary<string, List<string>> links)
    {
        var all = new List<AgentEntry>();
        foreach (var p in personas.List())
            if (PersonaLinks.IsLinked(links, p.Name, projectDir))
                all.Add(new AgentEntry(p, AgentScope.Persona, personas.FileOf(p.Name)));

        var project = Read(ProjectAgentsDir(projectDir), AgentScope.Projeto);
        all.AddRange(project);
        // Only project names shadow globals; a persona with the same name as a project or global
        // agent still appears alongside it.
        var taken = project.Select(e => e.Def.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        all.AddRange(Read(globalDir, AgentScope.Global).Where(e => !taken.Contains(e.Def.Name)));
        return all;
    }

    private static List<AgentEntry> Read(string dir, AgentScope scope)
    {
        var list = new List<AgentEntry>();
        if (!Directory.Exists(dir)) return list;
        IEnumerable<string> files;
        try
        {
            // ToList forces the enumeration inside the try, so directory errors are caught here
            // rather than in the loop below.
            files = Directory.EnumerateFiles(dir, "*.md", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return list;
        }
        foreach (var file in files)
        {
            try
            {
                // A file without frontmatter still yields an entry, named after the file; only
                // read errors skip it.
                list.Add(new AgentEntry(AgentDefinition.Parse(File.ReadAllText(file), Path.GetFileNameWithoutExtension(file)), scope, file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Sorted per folder by name, ignoring case, so each scope is alphabetical within its own
        // block.
        return list.OrderBy(e => e.Def.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Guarda um subagente, reescrevendo-o por inteiro. <paramref name="oldPath"/> é o que estava antes, para o apagar se o nome mudou.</summary>
    public static void SaveSubagent(string dir, AgentDefinition def, string? oldPath)
    {
        if (!AgentDefinition.IsValidName(def.Name))
            throw new InvalidOperationException("Nome inválido: " + def.Name);
        var path = Path.Combine(dir, def.Name + ".md");
        // Compared by full path, ignoring case, so a rename that only changes letter case writes
        // over the same file instead of failing as a duplicate.
        var sameFile = oldPath is not null
            && string.Equals(Path.GetFullPath(oldPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
        if (!sameFile && File.Exists(path))
            throw new InvalidOperationException("Já existe um agente " + def.Name + " aqui.");

        Directory.CreateDirectory(dir);
        // The new file is written before the old one is deleted, so a failed write leaves the
        // previous definition in place.
        PersonaStore.Write(path, def.ToMarkdown());
        if (oldPath is not null && !sameFile && File.Exists(oldPath))
            File.Delete(oldPath);
    }

    public static void DeleteSubagent(string path) => File.Delete(path);
}
