namespace Estaleiro.Core.Claude;

/// One program to start, described as data. Building one of these is pure and
/// testable on any platform; actually starting it is the platform layer's job.
public sealed record ProcessSpec(
    string CommandLine,
    IReadOnlyDictionary<string, string> ExtraEnv,
    IReadOnlyCollection<string>? RemoveEnv = null)
{
    /// <summary>
    /// Never null, so callers can iterate without a check.
    /// </summary>
    public IReadOnlyCollection<string> RemoveEnv { get; init; } =
        RemoveEnv ?? Array.Empty<string>();
}
