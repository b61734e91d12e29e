/*
 * A quota window's used percentage and the moment it resets.
 */
namespace Estaleiro.Core.Usage;

public sealed record Quota(double UsedPct, DateTimeOffset ResetsAt);
