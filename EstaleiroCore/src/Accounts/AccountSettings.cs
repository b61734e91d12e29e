using System.Text.Json.Nodes;
using Estaleiro.Core.Collector;
using System.IO;

namespace Estaleiro.Core.Accounts;

/// <summary>A camada propagada de settings.json por conta: o collector e as opções
/// marcadas na conta.</summary>
public static class AccountSettings
{
    /// <summary>Settings da conta. Fora da conta padrão, o CLAUDE.md da raiz do .claude
    /// é excluído da memória da conta.</summary>
    public static string Json(Account account, int port, string key)
    {
        var node = CollectorSettings.Node(port, key, "curl.exe");
        // Propagação das opções da conta; o padrão liga tudo.
        var profile = account.Perfil;
        // Each flag is written only when the option is off; leaving a key absent keeps the
        // client's own default.
        if (!profile.SkillsDaConta) node["syncClaudeAiSkills"] = false;
        if (!profile.PluginsDaConta) node["syncClaudeAiPlugins"] = false;
        if (!profile.Conectores) node["disableClaudeAiConnectors"] = true;
        // Forward slashes with the profile path, e.g. C:/Users/x/.claude/CLAUDE.md; the default
        // account keeps its own CLAUDE.md.
        if (!account.IsDefault)
            node["claudeMdExcludes"] = new JsonArray(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace('\\', '/') + "/.claude/CLAUDE.md");
        return node.ToJsonString(CollectorSettings.Output);
    }

    /// <summary>Grava o settings.json de uma conta.</summary>
    public static void Write(string file, Account account, int port, string key) => WriteText(file, Json(account, port, key));

    /// <summary>Funde a camada do padrão na de uma conta: as chaves do padrão sobrescrevem
    /// as colisões (menos statusLine) e a conta mantém o resto do que é dela.</summary>
    public static string MergeIntoAccount(string accountSettingsJson, string userSettingsJson)
    {
        var merged = Parse(accountSettingsJson);
        foreach (var (key, value) in Parse(userSettingsJson))
            if (key != "statusLine")   // decisão de UI desta raiz, não de conta
                merged[key] = value?.DeepClone();
        return merged.ToJsonString(CollectorSettings.Output);
    }

    /// <summary>Escrita atômica: o .tmp sibling na mesma pasta substitui o arquivo.</summary>
    public static void WriteText(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, text);
        // The rename replaces the file whole, so readers never see a half-written settings.json.
        File.Move(tmp, file, overwrite: true);
    }

    static JsonObject Parse(string json)
    {
        // Empty or invalid JSON is treated as an empty object, so a merge still proceeds instead
        // of failing.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonNode.Parse(json) as JsonObject ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }
}
