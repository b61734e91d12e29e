namespace Estaleiro.Core.Accounts;

/// <summary>
/// Every flag defaults on, so a new profile equals the personal one.
/// </summary>
public sealed class AccountProfile
{
	public bool SkillsLocais { get; set; } = true;
	public bool PluginsLocais { get; set; } = true;
	public bool SkillsDaConta { get; set; } = true;
	public bool PluginsDaConta { get; set; } = true;
	// A "Minhas" project scope started without this marker in ~/.claude.json
	// loads no connectors at all, so the default account must opt in.
	public bool Conectores { get; set; } = true;

	public static AccountProfile Pessoal() => new();

	/// <summary>
	/// Shared accounts keep local skills and plugins but drop the account's own and its connectors.
	/// </summary>
	public static AccountProfile Compartilhada() => new()
	{
		SkillsDaConta = false,
		PluginsDaConta = false,
		Conectores = false,
	};
}

public sealed class Account
{
	/// <summary>Folder name under the accounts root; null = the default account.</summary>
	public string? Pasta { get; set; }

	public string Nome { get; set; } = "";

	public bool Ativa { get; set; } = true;

	/// <summary>Anthropic organisation UUID, learned once logged in; used to name the keychain entry.</summary>
	public string? AccountUuid { get; set; }

	public AccountProfile Perfil { get; set; } = AccountProfile.Pessoal();

	public bool IsDefault => Pasta is null;

	/// <summary>
	/// Pasta is left null, which is what makes this the default account.
	/// </summary>
	public static Account Default() => new() { Nome = "padrão" };
}

public sealed class RotationLimits
{
	/// <summary>At or above this five_hour usage, Auto skips start new sessions on the account.</summary>
	public double FiveHourPct { get; set; } = 90;

	/// <summary>
	/// Weekly usage percentage limit; 85 by default.
	/// </summary>
	public double WeekPct { get; set; } = 85;
}
