using Estaleiro.Core.Projects;

namespace Estaleiro.Core.Agents;

/// <summary>Uma equipe e os projetos que respondem a ela — um projeto
/// pertence a esta e não a outra por uma razão só, que está no arquivo da equipe: o caminho.
/// Raiz &lt;=&gt; <c>IsRoot</c>.</summary>
public sealed record CompanyTeam(
    string Dir,
    bool IsRoot,
    IReadOnlyList<OverviewAgent> Agents,
    IReadOnlyList<ProjectNode> Projects);
