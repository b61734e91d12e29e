namespace Estaleiro.Core.Projects;

/// <summary>
/// One folder of a scanned project tree: a project (it holds a project marker) or a plain folder
/// kept because some descendant is a project.
/// </summary>
public sealed record ProjectNode(string Name, string Path, bool IsProject, IReadOnlyList<ProjectNode> Children);
