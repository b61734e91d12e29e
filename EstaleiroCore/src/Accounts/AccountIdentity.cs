using System.Text.Json;
using System.Text.Json.Nodes;

namespace Estaleiro.Core.Accounts;

/// <summary>
/// O que "estar logado" é, para a operadora: a identidade (account.uuid), não a
/// presença de uma chave. Lida de oauthAccount do .claude.json.
/// </summary>
public sealed record AccountIdentity(string? AccountUuid, string? Email, string? OrganizationType);

public static class ClaudeJson
{
    /// <summary>O padrão guarda .claude.json no perfil do usuário; a conta na pasta dela.</summary>
    public static string PathFor(Account a) => a.IsDefault
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json")
        : Path.Combine(a.Pasta, ".claude.json");

    /// <summary>Identidade do que está no claude.json informado; <c>null</c> se ilegível, ausente ou sem identidade.</summary>
    public static AccountIdentity? Identity(string claudeJsonFile)
    {
        if (Load(claudeJsonFile)?["oauthAccount"] is not JsonObject oa) return null;
        var i = new AccountIdentity(Str(oa, "accountUuid"), Str(oa, "emailAddress"), Str(oa, "organizationType"));
        // An entry counts as an identity with either a uuid or an email; organization type alone
        // does not.
        return i.AccountUuid is null && i.Email is null ? null : i;
    }

    /// <summary>
    /// Espelha o config compartilhado da raiz no config próprio da conta — servidores MCP
    /// user-scope e permissões/confiança por projeto. A raiz é o presumido básico; a conta
    /// adiciona o que é dela. Convergência por copia-conjunto: tudo que o espelho carregou
    /// e sumiu da raiz sai da conta; o que a conta tiver por conta própria fica.
    /// Grava via .tmp: o Claude relê a conta o tempo todo.
    /// </summary>
    public static bool Sync(string fromFile, string toFile)
    {
        // Returns false without writing when the account has no config yet or either file is
        // unreadable; the mirror list stays untouched.
        if (!File.Exists(toFile) || Load(fromFile) is not JsonObject r || Load(toFile) is not JsonObject l) return false;

        var mirrorFile = toFile + ".estaleiro-espelho";
        // The mirror list records what the last sync brought in, so only those keys are removed
        // later and the account's own entries survive.
        var lastSeen = ReadLines(mirrorFile);
        var now = new HashSet<string>(StringComparer.Ordinal);

        // user-scope; o da raiz sobrescreve o da conta com o mesmo nome
        var rm = r["mcpServers"] as JsonObject;
        var lm = l["mcpServers"] as JsonObject;
        // An empty mcpServers object is created only when the root has servers to add.
        if (rm is { Count: > 0 } && lm is null)
            l["mcpServers"] = lm = new JsonObject();
        if (rm is not null)
            foreach (var (name, def) in rm) { lm![name] = def?.DeepClone(); now.Add("mcp\x1F" + name); }
        if (lm is not null)
        {
            foreach (var gone in lastSeen.Where(k => k.StartsWith("mcp\x1F", StringComparison.Ordinal) && !now.Contains(k)))
                lm.Remove(gone[4..]);
            // An empty server object is dropped rather than left behind as {}.
            if (lm.Count == 0) l.Remove("mcpServers");
        }

        // por projeto: confiança e permissões somam por chave
        if (l["projects"] is not JsonObject lp) l["projects"] = lp = [];
        if (r["projects"] is JsonObject rp)
            foreach (var (path, node) in rp)
                if (node is JsonObject proj)
                    foreach (var key in ProjectKeys)
                        if (proj[key] is { } value)
                        {
                            // A project entry is created only when the root actually carries one
                            // of the mirrored keys for it.
                            if (lp[path] is not JsonObject entry) lp[path] = entry = [];
                            entry[key] = value.DeepClone();
                            now.Add("proj\x1F" + path + "\x1F" + key);
                        }
        // O que estava no espelho e saiu da raiz não é mais do presumido básico: sai da conta.
        foreach (var gone in lastSeen.Where(k => k.StartsWith("proj\x1F", StringComparison.Ordinal) && !now.Contains(k)))
        {
            var p = gone.Split('\x1F');
            // The key is removed but the project entry stays, even if empty, since the account may
            // hold other keys there.
            if (p.Length == 3 && lp[p[1]] is JsonObject proj) proj.Remove(p[2]);
        }

        var tmp = toFile + ".estaleiro.tmp";
        File.WriteAllText(tmp, l.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The config is replaced before the mirror list is written; if the list write fails, the
        // next run sees the old list and repeats the removals, which does no harm.
        File.Move(tmp, toFile, overwrite: true);
        File.WriteAllLines(mirrorFile, now.Order(StringComparer.Ordinal));
        return true;
    }

    /// <summary>Marca a pasta do projeto como confiável no claude.json informado.</summary>
    public static bool Trust(string claudeJsonFile, string projectDir)
    {
        if (Load(claudeJsonFile) is not JsonObject root) return false;
        if (root["projects"] is not JsonObject projects) root["projects"] = projects = [];
        // Forward-slash keys match the form the projects map is looked up with here.
        var key = projectDir.Replace('\\', '/');
        if (projects[key] is not JsonObject p) projects[key] = p = [];
        p["hasTrustDialogAccepted"] = true;
        try
        {
            var tmp = claudeJsonFile + ".estaleiro.tmp";   // atômico: o Claude relê a conta o tempo todo
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, claudeJsonFile, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // O Claude segurando o arquivo na escrita (rename falhou).
            return false;
        }
    }

    static readonly string[] ProjectKeys =
        ["hasTrustDialogAccepted", "allowedTools", "hasClaudeMdExternalIncludesApproved",
         "hasClaudeMdExternalIncludesWarningShown", "mcpServers", "enabledMcpjsonServers",
         "disabledMcpjsonServers"];

    static HashSet<string> ReadLines(string file)
    {
        try { return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Length > 0).ToHashSet(StringComparer.Ordinal)! : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }   // arquivo travado: sem espelho anterior
    }

    static JsonNode? Load(string file)
    {
        try { return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null; }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }   // ilegível ou travado
    }

    /// <summary>Valor string de uma propriedade do dicionário, ou null.</summary>
    static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
