/*
 * Record holding three string lists: the linked, copied and removed entries.
 */
namespace Estaleiro.Core.Accounts;

public sealed record PrepareReport(
	IReadOnlyList<string> Linked,
	IReadOnlyList<string> Copied,
	IReadOnlyList<string> Removed);
