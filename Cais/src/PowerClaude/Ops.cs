namespace PowerClaude;

/// <summary>Shared lock of the writers that append to the app's files.</summary>
static class Ops
{
    public static readonly object Gate = new();
}
