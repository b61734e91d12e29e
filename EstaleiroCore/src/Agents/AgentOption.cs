/*
 * Pairs an option's value, null for the default choice, with its display label.
 */
namespace Estaleiro.Core.Agents;

public sealed record AgentOption(string? Value, string Label);
