using System.Text;

using Estaleiro.Core.Projects;

namespace Estaleiro.Core.Agents;

/// <summary>
/// The Company's consult material: what <c>/projetos</c> prints instead of the
/// full tree — for every folder the user shared, the projects it holds and, for each,
/// the team that serves it and the skills/plugins visible to it. Plain text on purpose:
/// the orchestrator pastes it into chat verbatim, so there must be no Markdown table or
/// heading markers. Opens no documents — it only lists paths (architecture: consult
/// without holding the whole base in attention).
/// </summary>
public static class ProjectsReport
{
	/// <summary>
	/// One block per shared folder; a folder that can't be scanned prints a placeholder instead of
	/// failing the whole report.
	/// </summary>
	public static string Build(IReadOnlyList<string> roots)
	{
		var sb = new StringBuilder();
		foreach (var root in roots)
		{
			var name = Path.GetFileName(root.TrimEnd('\\', '/'));
			// A root such as "C:\" has no file name after trimming, so the full path is printed
			// instead.
			sb.Append("# ").Append(name.Length > 0 ? name : root).Append(" — ").Append(root).Append('\n');
			var tree = ProjectScanner.Scan(root, 3);
			if (tree is null)
			{
				sb.Append("(pasta não encontrada)\n\n");
				continue;
			}
			foreach (var project in ProjectFiles.Projects(tree))
				Append(sb, project, roots);
			sb.Append('\n');
		}
		// Trims the blank line after the last block and ends with exactly one newline.
		return sb.ToString().TrimEnd() + "\n";
	}

	static void Append(StringBuilder sb, ProjectNode project, IReadOnlyList<string> roots)
	{
		sb.Append("- ").Append(project.Name).Append(" — ").Append(project.Path).Append('\n');

		// Skills and plugins the project's sessions can see: its own scope plus, when a
		// team serves it from the company root, that team's scope.
		var teamDir = Teams.DirFor(project.Path, roots);
		// A team folder whose agents folder vanished or can't be read reads as no team.
		var team = teamDir is null ? null : Teams.Read(teamDir);
		if (team is null)
		{
			sb.Append("  equipe: nenhuma (o /configure monta)\n");
		}
		else
		{
			var members = string.Join(", ", team.Agents.Select(a =>
			{
				var desc = ShortDescription(a.Description);
				return desc is { Length: > 0 } ? $"{a.Name}: {desc}" : a.Name;
			}));
			sb.Append("  equipe: ").Append(team.Dir)
				.Append(" (aprova o plano: ").Append(team.ApprovesPlan ? "sim" : "não").Append(") — ")
				.Append(members).Append('\n');
		}

		// When the project is its own team folder, one scope avoids listing its skills and plugins
		// twice.
		string[] scopes = teamDir is null || teamDir.Equals(project.Path, StringComparison.OrdinalIgnoreCase)
			? [project.Path]
			: [project.Path, teamDir];
		var skills = scopes.SelectMany(ProjectFiles.Skills).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		var plugins = scopes.SelectMany(ProjectFiles.Plugins).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		sb.Append("  skills: ").Append(skills.Count > 0 ? string.Join(", ", skills) : "(nenhuma)")
			.Append(" · plugins: ").Append(plugins.Count > 0 ? string.Join(", ", plugins) : "(nenhum)")
			.Append('\n');

		// The project's own CLAUDE.md first line wins; the team's is used only when the project
		// has none.
		var firstLine = scopes.Select(ProjectFiles.FirstLine).FirstOrDefault(l => l is not null);
		if (firstLine is not null)
			sb.Append("  CLAUDE.md: ").Append(Cut(firstLine, 160)).Append('\n');
	}

	static string ShortDescription(string description)
	{
		// Only the first non-blank line, capped at 80 characters, keeps each member short in a
		// one-line list.
		var first = description.Replace("\r", "").Split('\n')
			.Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
		return Cut(first, 80);
	}

	/// <summary>
	/// Cuts at max characters and adds an ellipsis, e.g. a 200-character line becomes 160 plus "…".
	/// </summary>
	static string Cut(string text, int max) => text.Length <= max ? text : text[..max].TrimEnd() + "…";
}
