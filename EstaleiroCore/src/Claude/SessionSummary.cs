using System;

namespace Estaleiro.Core.Claude;

/// <summary>
/// Summary of a saved Claude Code conversation.
/// Title is the name shown in the summary list (sanitized).
/// </summary>
public sealed record SessionSummary(Guid Id, string Title, DateTime LastWrite);
