/*
 * Turns a button action on a project folder into a launch: it checks that the folder still exists,
 * dispatches on the action key to Launcher, and on success records the action and the current time
 * in the store under the folder path. Failures come back as a ready-to-show message instead of an
 * exception. Run and debug commands are resolved through Scanner using the store's saved config.
 */
using System.ComponentModel;
using System.IO;

namespace Doca;

/// <summary>Abre Claude/Antigravity/comandos e registra o sinal de uso.</summary>
internal static class Actions
{
    /// <remarks>
    /// Os títulos humanos ("Rodar", "Debug", "Claude"...) moram aqui, na mesma chave da ação.
    /// </remarks>
    public static readonly Dictionary<string, string> Names = new()
    {
        ["claude"] = "Claude", ["antigravity"] = "Antigravity", ["run"] = "Rodar", ["debug"] = "Debug",
    };

    /// <returns>null se deu certo; um aviso pronto pra mostrar nos botões se não.</returns>
    public static string? Launch(Store store, string path, string action)
    {
        // Checked first, so a vanished folder gets a message before any process is started or any
        // use is recorded.
        if (!Directory.Exists(path))
            return "Essa pasta não existe mais.";

        var title = Scanner.DisplayName(path);

        try
        {
            switch (action)
            {
                case "claude": Launcher.Terminal(path, title + " · claude", "claude"); break;
                case "antigravity": Launcher.Start("agy", path); break;
                // Explorer returns directly, so opening the folder is not recorded as a use.
                case "explorer": Launcher.Start("explorer.exe", path);
                    return null;
                case "run" or "debug":
                    // Commands are recomputed at click time from the current config, so a saved
                    // override takes effect without a rescan.
                    var (run, debug, _, _) = Scanner.Commands(path, Scanner.Detect(path), store.Read());
                    var command = action == "run" ? run : debug;
                    if (command is null)
                        return title + " não tem comando de " + Names[action].ToLowerInvariant() + ". Defina um em Comandos.";
                    Launcher.Terminal(path, title + " · " + Names[action].ToLowerInvariant(), command);
                    break;
                default:
                    return "Ação desconhecida.";
            }
        }
        catch (Win32Exception ex)
        {
            // The message names agy for the antigravity action and wt otherwise, because the
            // claude, run and debug branches all start through Launcher.Terminal.
            return action == "antigravity"
                ? "Não achei o Antigravity (agy): " + ex.Message
                : "Não consegui abrir o Windows Terminal (wt): " + ex.Message;
        }

        // Reached only after a successful start; the indexer overwrites, so each path keeps only
        // its latest launch.
        store.Update(c => c.Out[path] = new Doca.Launch(action, DateTime.Now));
        return null;
    }
}
