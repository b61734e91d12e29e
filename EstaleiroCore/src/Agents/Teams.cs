namespace Estaleiro.Core.Agents;

public sealed record TeamInfo(
	string Dir,
	IReadOnlyList<AgentDefinition> Agents,
	bool ApprovesPlan);

/// <summary>
/// Company Teams: a project can have its own orchestrator + specialists in
/// ITS root — its own Team, shown as a Company — serving that project and its
/// children. Pure file operations that only read.
/// </summary>
public static class Teams
{
	/// <summary>The plan-approval marker line the orchestrator template carries.</summary>
	public const string ApprovalMarker = "<!-- estaleiro:aprova-plano -->";

	/// <summary>
	/// Paths are matched with the platform's separator.
	/// </summary>
	static readonly char Sep = Path.DirectorySeparatorChar;

	static string Normalize(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');

	/// <summary>
	/// Appending the separator keeps "C:\dev\app" from counting as inside "C:\dev\ap".
	/// </summary>
	static bool Within(string path, string root) =>
		path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
		path.StartsWith(root + Sep, StringComparison.OrdinalIgnoreCase);

	/// <summary>The company root <paramref name="path"/> lies in — the most specific one.</summary>
	public static string? RootOf(string path, IEnumerable<string> roots)
	{
		try
		{
			var norm = Normalize(path);
			string? best = null;
			foreach (var raw in roots)
			{
				var r = Normalize(raw);
				// The longest matching root wins, so with nested roots a path belongs to the
				// innermost one.
				if (Within(norm, r) && (best is null || r.Length > best.Length))
					best = r;
			}
			return best;
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return null; }
	}

	/// <summary>
	/// The directory of the Team that serves <paramref name="projectDir"/>: the nearest
	/// folder at or above it — bounded by its company root — that carries
	/// <c>.claude/agents/orquestrador.md</c>; plain devs/ projects inherit their company
	/// root's Team. Null when outside every company root or when that root has no Team.
	/// </summary>
	public static string? DirFor(string projectDir, IEnumerable<string> roots)
	{
		try
		{
			var root = RootOf(projectDir, roots);
			if (root is null)
				return null;
			// Walks upward from the project and stops at the company root, so a team above the
			// root is never picked up.
			for (var dir = Normalize(projectDir); dir is not null && Within(dir, root); dir = Path.GetDirectoryName(dir))
			{
				if (File.Exists(Path.Combine(dir, ".claude", "agents", "orquestrador.md")))
					return dir;
				// Break at the root itself, since Within still holds there and the walk would
				// otherwise check nothing further anyway.
				if (dir.Equals(root, StringComparison.OrdinalIgnoreCase))
					break;
			}
			return null;
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>The team's agents; null when <paramref name="teamDir"/> has no <c>.claude/agents</c>.</summary>
	public static TeamInfo? Read(string teamDir)
	{
		var agentsDir = Path.Combine(teamDir, ".claude", "agents");
		try
		{
			if (!Directory.Exists(agentsDir))
				return null;
			var agents = new List<AgentDefinition>();
			foreach (var file in Directory.EnumerateFiles(agentsDir, "*.md"))
				agents.Add(AgentDefinition.Parse(File.ReadAllText(file), Path.GetFileNameWithoutExtension(file)));
			// Sorted by name so the member list reads the same on every run regardless of file
			// enumeration order.
			agents.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
			var orchestrator = agents.FirstOrDefault(a => a.Name.Equals(AgentRole.OrchestratorName, StringComparison.OrdinalIgnoreCase));
			// Without an agent named orquestrador the team never approves plans.
			return new(teamDir, agents, orchestrator is not null && ApprovesPlan(orchestrator));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// Does this orchestrator hold the plan until the moderator nods? True when its
	/// body carries the approval marker AND it can ask (declares <c>AskUserQuestion</c>).
	/// </summary>
	public static bool ApprovesPlan(AgentDefinition orchestrator) =>
		orchestrator.Body.Contains(ApprovalMarker, StringComparison.Ordinal) &&
		orchestrator.ToolList.Contains("AskUserQuestion", StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The deepest folder holding every root's parent. Null = no parent.
	/// </summary>
	public static string? CommonParent(IReadOnlyList<string> roots)
	{
		if (roots.Count == 0)
			return null;
		try
		{
			// Each root contributes its parent's segments, e.g. C:\a\x and C:\a\y both give [C:,
			// a].
			var split = roots.Select(r => Normalize(r).Split(Sep).SkipLast(1).ToArray()).ToList();
			var common = split[0];
			foreach (var parts in split.Skip(1))
			{
				var upto = 0;
				while (upto < common.Length && upto < parts.Length && common[upto].Equals(parts[upto], StringComparison.OrdinalIgnoreCase))
					upto++;
				common = common[..upto];
			}
			// An empty first segment means a path began with the separator.
			if (common.Length == 0 || common[0].Length == 0)
				return null; // differ at the root, or none is an absolute path
			// A lone drive segment needs its separator back: "C:" alone would mean the drive's
			// current folder.
			return common.Length == 1 ? common[0] + Sep : string.Join(Sep, common);
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return null; }
	}
}
