using System.Text.Json;
using System.Text.Json.Nodes;

namespace Estaleiro.Core.Agents;

/// Edições mínimas nos campos `enabledPlugins` (.claude/settings.json) e nos entries
/// de `skills` (skills-lock.json) do projeto, preservando o resto do JSON.
public static class ProjectEdits
{
    static readonly JsonSerializerOptions Saida = new() { WriteIndented = true };

    /// Liga ou desliga um plugin em `enabledPlugins`, criando o campo se preciso.
    public static string SetPlugin(string settingsText, string plugin, bool enabled)
    {
        // Blank or missing settings start from an empty object instead of failing.
        var root = string.IsNullOrWhiteSpace(settingsText)
            ? new JsonObject()
            : Ler(settingsText, "O .claude\\settings.json do projeto não é um JSON válido (a raiz precisa ser um objeto); corrija o arquivo antes de mudar os plugins.");
        JsonObject plugins;
        if (root["enabledPlugins"] == null)
        {
            plugins = new JsonObject();
            root["enabledPlugins"] = plugins;
        }
        else
            plugins = root["enabledPlugins"] as JsonObject
                ?? throw new InvalidOperationException("O enabledPlugins do .claude\\settings.json do projeto não é um objeto; corrija o arquivo antes de mudar os plugins.");
        // Other plugins and fields are kept, but formatting is rewritten as indented JSON with a
        // trailing newline.
        plugins[plugin] = enabled;
        return root.ToJsonString(Saida) + "\n";
    }

    /// Tira uma skill de `skills` no skills-lock.json, mantendo o resto do arquivo.
    public static string RemoveLockEntry(string lockText, string skill)
    {
        var root = Ler(lockText, "O skills-lock.json do projeto não é um JSON válido (a raiz precisa ser um objeto).");
        // A lock file without a skills object, or without that skill, is returned reformatted but
        // otherwise unchanged.
        if (root["skills"] is JsonObject skills) skills.Remove(skill);
        return root.ToJsonString(Saida) + "\n";
    }

    static JsonObject Ler(string text, string erro)
    {
        // Valid JSON whose root is not an object (an array, a number) gets the same message as
        // invalid JSON.
        try { return JsonNode.Parse(text) as JsonObject ?? throw new InvalidOperationException(erro); }
        catch (JsonException e) { throw new InvalidOperationException(erro, e); }
    }
}
