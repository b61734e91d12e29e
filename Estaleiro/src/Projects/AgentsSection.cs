using Estaleiro.Core.Agents;

namespace Estaleiro.Projects;

// One block of the project's agent properties: a title plus the
// overview agents to list under it.
public sealed record AgentsSection(
    string Title, string? Note, IReadOnlyList<OverviewAgent> Agents);
