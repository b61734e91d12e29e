using Estaleiro.Core.Accounts;

namespace Estaleiro.Core.State;

/// <summary>Onde o app guarda cada coisa.</summary>
public static class AppPaths
{
    /// <summary>
    /// Onde ficam os dados: AppData\Roaming — um lugar que quem usa pode achar;
    /// nada vai escondido em lugar sobre o qual não tem poder.
    /// Nunca pasta fixa nem usuário.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Estaleiro");

    /// <summary>
    /// Preferences that travel between machines; see AppSettings.
    /// </summary>
    public static string Config { get; } = Path.Combine(Root, "config.json");

    /// <summary>O que cabe em uma máquina só: os textos, as posições, o que estava aberto.</summary>
    public static string State { get; } = Path.Combine(Root, "estado.json");

    /// <summary>O que cada pasta é em uma palavra.</summary>
    public static string Personas { get; } = Path.Combine(Root, "personas");

    /// <summary>Os rascunhos de e-mail e de mensagem.</summary>
    public static string Conversas { get; } = Path.Combine(Root, "conversas");

    /// <summary>As imagens do papel de parede.</summary>
    public static string Wallpapers { get; } = Path.Combine(Root, "fundo");

    /// <summary>O <c>--settings</c> de toda janela do Claude.</summary>
    public static string ClaudeSettings { get; } = Path.Combine(Root, "claude-settings.json");

    /// <summary>O arquivo desta conta: os textos vêm dele.</summary>
    public static string SettingsFor(Account a) => Path.Combine(Root, "settings",
        a.IsDefault
            ? AccountFolders.FolderName(a.Nome, []) + ".json"
            : "conta-" + AccountFolders.FolderName(Path.GetFileName(a.Pasta.TrimEnd('\\')), []) + ".json");
}
