/*
 * Turns a display name into a lowercase ASCII folder name for the per-user accounts root,
 * numbering it when the name is taken.
 */
using System.Globalization;
using System.Text;

namespace Estaleiro.Core.Accounts;

public static class AccountFolders
{
	/// <summary>%AppData%\Estaleiro\contas</summary>
	public static string Root { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"Estaleiro", "contas");

	/// <summary>Human name → safe folder name; collisions get a -2, -3 suffix.</summary>
	public static string FolderName(string nome, IEnumerable<string> taken)
	{
		var ascii = new StringBuilder();
		foreach (var ch in nome.Normalize(NormalizationForm.FormD)) // strip accents
		{
			if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
				continue;
			var lower = char.ToLowerInvariant(ch);
			// Any character outside a-z and 0-9 becomes a dash, so "João Silva" yields
			// "joao-silva".
			ascii.Append(lower is >= 'a' and <= 'z' or >= '0' and <= '9' ? lower : '-');
		}
		// Splitting on dashes and rejoining collapses runs and drops leading or trailing dashes.
		var baseName = string.Join('-', ascii.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
		if (baseName.Length == 0)
			baseName = "conta";

		var takenSet = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
		var candidate = baseName;
		// Case is ignored, so with "conta" and "conta-2" taken this returns "conta-3".
		for (var n = 2; takenSet.Contains(candidate); n++)
			candidate = $"{baseName}-{n}";
		return candidate;
	}
}
