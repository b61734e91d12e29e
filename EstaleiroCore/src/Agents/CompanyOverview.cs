using Estaleiro.Core.Projects;

namespace Estaleiro.Core.Agents;

/// <summary>
/// Company dashboard data: every team — the company root's and the child projects' —
/// grouped with the projects that use it, plus the projects with no team at all
/// (they use the company's).
/// </summary>
public sealed record CompanyInfo(
	string Root,
	bool Found,
	IReadOnlyList<CompanyTeam> Teams,
	IReadOnlyList<ProjectNode> WithoutTeam);

/// <summary>
/// Groups projects by the team that serves them, keeping first-seen order so the dashboard lists
/// teams in scan order.
/// </summary>
public static class CompanyOverview
{
	static string Normalize(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');

	public static CompanyInfo Read(string root, IReadOnlyList<string> roots)
	{
		var tree = ProjectScanner.Scan(root, 3);
		if (tree is null)
			return new(root, false, [], []);

		var groups = new Dictionary<string, List<ProjectNode>>(StringComparer.OrdinalIgnoreCase);
		var order = new List<string>();
		var withoutTeam = new List<ProjectNode>();

		foreach (var project in ProjectFiles.Projects(tree))
		{
			// Null means the project lies outside every company root or its root has no team; such
			// projects are listed apart.
			var teamDir = Teams.DirFor(project.Path, roots);
			if (teamDir is null)
			{
				withoutTeam.Add(project);
				continue;
			}
			// Keys compare case-insensitively, so the same folder spelled in another case joins
			// one group.
			if (!groups.TryGetValue(teamDir, out var group))
			{
				groups[teamDir] = group = [];
				order.Add(teamDir);
			}
			group.Add(project);
		}

		// The company root carries the orchestrator but isn't a repo the tree walk descends into.
		try
		{
			// Added only when no scanned project already resolved to the root, so the company team
			// never appears twice; it goes first and may have no projects.
			if (File.Exists(Path.Combine(root, ".claude", "agents", "orquestrador.md"))
				&& !order.Any(d => Normalize(d).Equals(Normalize(root), StringComparison.OrdinalIgnoreCase)))
			{
				groups[root] = [];
				order.Insert(0, root);
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }

		var teamsOut = new List<CompanyTeam>();
		foreach (var teamDir in order)
		{
			List<OverviewAgent> agents;
			// A team whose agents folder can't be read still shows, with no agents.
			try { agents = ProjectOverview.ReadTeamAgents(teamDir); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { agents = []; }
			teamsOut.Add(new CompanyTeam(
				teamDir,
				Normalize(teamDir).Equals(Normalize(root), StringComparison.OrdinalIgnoreCase),
				agents, groups[teamDir]));
		}
		return new(root, true, teamsOut, withoutTeam);
	}
}
