namespace Estaleiro.Core.Maps;

/// Compact view of a built code map: just stats + top hubs.
public sealed record MapSummary(
    int Nodes,
    int Edges,
    int Communities,
    IReadOnlyList<string> Hubs,
    DateTime BuiltUtc);

/// One node in the rendered map, with its community index and degree.
public sealed record MapNode(
    string Id,
    string Label,
    string File,      // repo-relative path
    int? Line,
    int Community,
    int Degree);

/// Slimmed-down map for client rendering: the kept nodes and the edges
/// between them, plus the totals of the full map.
public sealed record MapView(
    int TotalNodes,
    int TotalEdges,
    IReadOnlyList<MapNode> Nodes,
    IReadOnlyList<(int Source, int Target)> Edges);
