namespace Estaleiro.Core.Printers;

/// <summary>A print that just ended, and the name of its job when the printer gave one.</summary>
public sealed record PrintEvent(PrintOutcome Resultado, string? Trabalho);
