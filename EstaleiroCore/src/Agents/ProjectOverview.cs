using Estaleiro.Core.Projects;

namespace Estaleiro.Core.Agents;

/// <summary>Tudo o que se sabe de um projeto, de cara — sem abrir coisa nenhuma: a equipe que ele
/// usa e de onde ela vem, as memórias, as skills e os plugins, o CLAUDE.md. Sem rede.</summary>
public sealed record ProjectOverviewInfo(
    string? TeamDir,
    TeamSource TeamSource,
    bool ApprovesPlan,
    IReadOnlyList<OverviewAgent> TeamAgents,
    IReadOnlyList<OverviewAgent> ProjectAgents,
    IReadOnlyList<MemoryFile> Memory,
    int MemoryTotal,
    IReadOnlyList<OverviewSkill> Skills,
    IReadOnlyList<OverviewPlugin> Plugins,
    bool HasSkillsLock,
    string ClaudeMdPath,
    string? ClaudeMdStart,
    IReadOnlyList<string> Errors);

/// <summary>Um agente lido do disco: a definição, o arquivo e o carimbo para salvar sem atropelar.</summary>
public sealed record OverviewAgent(AgentDefinition Def, string Path, AgentFrontmatter.FileStamp Stamp);

/// <summary>Um arquivo de <c>memoria/</c>, relativo a ela; <c>IsPlan</c> quando está em <c>planos/</c>.</summary>
public sealed record MemoryFile(string RelativePath, DateTime ModifiedUtc, long Length, bool IsPlan);

/// <summary>Uma skill visível ao projeto e de onde ela vem.</summary>
public sealed record OverviewSkill(string Name, FileOrigin Origin);

/// <summary>Um plugin do <c>enabledPlugins</c>, ligado ou não, e de onde ele vem.</summary>
public sealed record OverviewPlugin(string Name, bool Enabled, FileOrigin Origin);

/// <summary>Lê tudo de um projeto de uma vez. Leitura somente, saco
/// vazio vira lista vazia — cada leitura fora do arquivo principal (os .md dos subagentes com o
/// front-matter ruim eles já escondem) manda uma mensagem em <c>Errors</c>.</summary>
public static class ProjectOverview
{
    public const int MemoryLimit = 100;

    private static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd('\\', '/');

    public static ProjectOverviewInfo Read(string projectDir, IReadOnlyList<string> roots)
    {
        var errors = new List<string>();
        var teamDir = Teams.DirFor(projectDir, roots);
        TeamSource source;
        if (teamDir is null)
            source = TeamSource.Nenhuma;
        else if (Normalize(teamDir).Equals(Normalize(projectDir), StringComparison.OrdinalIgnoreCase))
            source = TeamSource.Propria;
        else
            source = TeamSource.Herdada;

        var team = new List<OverviewAgent>();
        var approves = false;
        if (teamDir is not null)
        {
            // Team agents and the approval flag share one catch, so a failure in either leaves
            // both at their defaults with a single message.
            try
            {
                team = ReadTeamAgents(teamDir);
                // A team whose agents folder is gone or unreadable counts as not approving plans.
                approves = Teams.Read(teamDir)?.ApprovesPlan ?? false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                errors.Add("não deu para ler os agentes da equipe");
            }
        }

        var project = new List<OverviewAgent>();
        // When the project owns its team, the project's agents folder is the team's agents folder,
        // so reading it again would list every agent twice.
        if (source != TeamSource.Propria)
            project = ReadSubagents(AgentCatalog.ProjectAgentsDir(projectDir), errors);

        var (memory, memoryTotal) = ReadMemory(projectDir, errors);
        // Only an inherited team adds skills and plugins; for an own team the team folder is the
        // project folder and its files are already read.
        var inheritedDir = source == TeamSource.Herdada ? teamDir : null;    // equipe é a pasta toda
        var skills = Skills(projectDir, inheritedDir);
        var plugins = Plugins(projectDir, inheritedDir, errors);

        return new ProjectOverviewInfo(
            teamDir,
            source,
            approves,
            team,
            project,
            memory,
            memoryTotal,
            skills,
            plugins,
            File.Exists(Path.Combine(projectDir, "skills-lock.json")),
            Path.Combine(projectDir, "CLAUDE.md"),
            ProjectFiles.FirstLine(projectDir),
            errors);
    }

    /// <summary>Os agentes da equipe: nome, descrição, modelo.</summary>
    internal static List<OverviewAgent> ReadTeamAgents(string teamDir)
    {
        var dir = AgentCatalog.ProjectAgentsDir(teamDir);
        if (!Directory.Exists(dir)) return [];
        var list = new List<OverviewAgent>();
        foreach (var file in Directory.EnumerateFiles(dir, "*.md"))
            list.Add(Load(file));
        // Sorted by name ignoring case, so the order does not depend on file system enumeration.
        return list.OrderBy(a => a.Def.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static OverviewAgent Load(string file) =>
        new(AgentDefinition.Parse(File.ReadAllText(file), Path.GetFileNameWithoutExtension(file)),
            file, AgentFrontmatter.StampOf(file));

    private static List<OverviewAgent> ReadSubagents(string dir, List<string> errors)
    {
        var list = new List<OverviewAgent>();
        if (!Directory.Exists(dir)) return list;
        try
        {
            // Os que a descoberta esconde (o documento de plano, del.md) saem aqui também.
            foreach (var file in Directory.EnumerateFiles(dir, "*.md", new EnumerationOptions
                     {
                         RecurseSubdirectories = true,
                         IgnoreInaccessible = true,
                     }).ToList())
                list.Add(Load(file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            errors.Add("não deu para ler os agentes do projeto");
        }
        return list.OrderBy(a => a.Def.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Os arquivos de <c>memoria/</c>: todos descendo, mais novos primeiro, dois mil ficam
    /// em cem; o total diz quantos tinha o lugar.</summary>
    private static (List<MemoryFile> Shown, int Total) ReadMemory(string projectDir, List<string> errors)
    {
        var dir = Path.Combine(projectDir, "memoria");
        // A missing folder is not an error: it yields an empty list and a total of zero.
        if (!Directory.Exists(dir)) return ([], 0);
        try
        {
            var all = new List<MemoryFile>();
            foreach (var file in Directory.EnumerateFiles(dir, "*", new EnumerationOptions
                     {
                         RecurseSubdirectories = true,
                         IgnoreInaccessible = true,
                     }))
            {
                var info = new FileInfo(file);
                var relative = Path.GetRelativePath(dir, file);
                // The plan flag matches the platform separator GetRelativePath produces after "planos".
                all.Add(new MemoryFile(relative, info.LastWriteTimeUtc, info.Length,
                    relative.StartsWith("planos" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
            }
            // Newest first; equal timestamps fall back to path order so the list is stable. Only
            // MemoryLimit entries are kept, while the second value is all.Count, e.g. 2000 files
            // give 100 shown and a total of 2000.
            return (all.OrderByDescending(f => f.ModifiedUtc)
                       .ThenBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)
                       .Take(MemoryLimit).ToList(), all.Count);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            errors.Add("não deu para ler a pasta memoria");
            // On failure nothing partial is returned; the list and total are both reset.
            return ([], 0);
        }
    }

    private static List<OverviewSkill> Skills(string projectDir, string? teamDir)
    {
        var list = ProjectFiles.Skills(projectDir)
            .Select(n => new OverviewSkill(n, FileOrigin.Projeto)).ToList();
        if (teamDir is not null)
        {
            var taken = list.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // taken.Add returns false for a name already present, so a team skill with the same
            // name as a project skill, ignoring case, is dropped and the project one wins.
            list.AddRange(ProjectFiles.Skills(teamDir).Where(taken.Add)
                .Select(n => new OverviewSkill(n, FileOrigin.Equipe)));
        }
        return list;
    }

    private static List<OverviewPlugin> Plugins(string projectDir, string? teamDir, List<string> errors)
    {
        var list = ProjectFiles.ReadPluginStates(projectDir, out var error)
            .Select(p => new OverviewPlugin(p.Name, p.Enabled, FileOrigin.Projeto)).ToList();
        if (error is not null) errors.Add(error);
        if (teamDir is not null)
        {
            var taken = list.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var inherited = ProjectFiles.ReadPluginStates(teamDir, out var teamError);
            // Team read failures get a suffix so they can be told apart from the project's own
            // message.
            if (teamError is not null) errors.Add($"{teamError} da equipe");
            // Same rule as skills: a project plugin hides a team plugin of the same name, ignoring
            // case, keeping the project's enabled state.
            list.AddRange(inherited.Where(p => taken.Add(p.Name))
                .Select(p => new OverviewPlugin(p.Name, p.Enabled, FileOrigin.Equipe)));
        }
        return list;
    }
}
