/*
 * Immutable value holding an optional path, a git success flag and an optional error.
 */
namespace Estaleiro.Core.Projects;

public sealed record NewProjectResult(string? Path, bool GitOk, string? Error);
