using System.Text.Json;

namespace Estaleiro.Core.Accounts;

/// <summary>A política que o servidor derivou da organização do dono do token.</summary>
/// <remarks>
/// Lida dos arquivos que o Claude Code já baixou. São os plugins obrigatórios e os que a política
/// oferece por conta (<c>plugins/synced</c>), as skills (<c>skills/synced</c>) e os ajustes fixados
/// (<c>remote-settings.json</c>). Também o que as contas NÃO podem, com o aviso de monitoramento
/// (<c>policy-limits.json</c>).
///
/// Leitura apenas: nada é gravado de volta.
/// </remarks>
public sealed record OrgPolicy(
    IReadOnlyList<string> RequiredPlugins,
    IReadOnlyList<string> AccountPlugins,
    IReadOnlyList<string> AccountSkills,
    IReadOnlyList<string> ManagedSettings,
    IReadOnlyList<string> Restrictions,
    string? MonitoringNotice)
{
    /// <summary>Nada pedido nem vetado pela organização.</summary>
    public bool IsEmpty => RequiredPlugins.Count == 0 && AccountPlugins.Count == 0 && AccountSkills.Count == 0
        && ManagedSettings.Count == 0 && Restrictions.Count == 0 && MonitoringNotice is null;

    /// <summary>
    /// Reads each source independently; a missing or unreadable file only leaves its own lists
    /// empty, so the result is never null and never throws for I/O or bad JSON.
    /// </summary>
    public static OrgPolicy Read(string configDir)
    {
        // Case-insensitive sets drop duplicates across several marketplace manifests and keep the
        // output sorted, so the same policy always yields the same list.
        SortedSet<string> required = new(StringComparer.OrdinalIgnoreCase);
        SortedSet<string> accountPlugins = new(StringComparer.OrdinalIgnoreCase);

        string plug = Path.Combine(configDir, "plugins", "synced");
        foreach (string manifest in Files(plug, "manifest.json"))
        {
            if (Load(manifest) is not { } doc || !doc.TryGetProperty("plugins", out JsonElement plugins)
                || plugins.ValueKind != JsonValueKind.Array) continue;

            foreach (JsonElement o in plugins.EnumerateArray())
            {
                if (Str(o, "name") is not { } name) continue;
                // not_available fica de fora (o manifesto lista o que NÃO se instala). Fora de
                // qualquer destes valores vira instalável: a caixa afirmar instalado o que não foi
                // conferido é pior do que a dúvida.
                switch (Str(o, "installationPreference"))
                {
                    case "not_available": break;
                    case "required": required.Add(name); break;
                    default: accountPlugins.Add(name); break;
                }
            }
        }
        // A plugin marked required in one manifest and optional in another is listed only as
        // required, so the two lists never overlap.
        accountPlugins.ExceptWith(required);

        // Skills: marketplace/skillId. Fica com a última parte, que é o nome da skill.
        SortedSet<string> accountSkills = new(StringComparer.OrdinalIgnoreCase);
        // Expects skills/synced/<marketplace>/<skill>; only folder names are used, so files at
        // either level are ignored.
        foreach (string market in Dirs(Path.Combine(configDir, "skills", "synced")))
            foreach (string skill in Dirs(market))
                accountSkills.Add(Path.GetFileName(skill));

        List<string> settings = [];
        // Only the top-level key names are kept, sorted ordinally; nested values are never
        // inspected.
        if (Load(Path.Combine(configDir, "remote-settings.json")) is { } rs
            && rs.ValueKind == JsonValueKind.Object)
            settings.AddRange(rs.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal));

        List<string> restrictions = [];
        string? notice = null;
        if (Load(Path.Combine(configDir, "policy-limits.json")) is { } pl
            && pl.ValueKind == JsonValueKind.Object)
        {
            // Only entries whose "allowed" is literally false count; a missing "allowed", true, or
            // a non-boolean value is not a restriction.
            if (pl.TryGetProperty("restrictions", out JsonElement res)
                && res.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty r in res.EnumerateObject())
                    if (r.Value.ValueKind == JsonValueKind.Object
                        && r.Value.TryGetProperty("allowed", out JsonElement a)
                        && a.ValueKind == JsonValueKind.False)
                        // "allow_remote_bridge" em "veda remote bridge": o prefixo allow_ é do servidor.
                        restrictions.Add(r.Name.StartsWith("allow_", StringComparison.Ordinal)
                            ? r.Name[6..].Replace('_', ' ')
                            : r.Name.Replace('_', ' '));
            // Stays null when the key is absent or not a string, which is what IsEmpty checks for.
            notice = Str(pl, "monitoring_notice");
        }

        return new OrgPolicy([.. required], [.. accountPlugins], [.. accountSkills], settings, restrictions, notice);
    }

    // Tolera pasta ausente, oculta, e arquivo corrompido: o dialeto do claude muda entre versões, e
    // a ausência de um pedido não é erro nosso. Dar nada é o que dá.
    private static IEnumerable<string> Dirs(string dir)
    {
        // Entries are materialised inside the try so enumeration errors are caught here rather
        // than later in the caller's loop.
        try { return Directory.Exists(dir) ? [.. Directory.EnumerateDirectories(dir).Where(d => !Path.GetFileName(d).StartsWith('.'))] : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private static IEnumerable<string> Files(string dir, string name)
        => Dirs(dir).Select(d => Path.Combine(d, name)).Where(File.Exists);

    private static JsonElement? Load(string file)
    {
        // Returns null on a parse failure; the document is disposed here and its root is returned
        // as a clone that owns its own copy of the data.
        try
        {
            if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            return doc.RootElement.Clone();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? Str(JsonElement o, string key)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;
}
