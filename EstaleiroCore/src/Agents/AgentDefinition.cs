using System.Text;
using System.Text.RegularExpressions;

namespace Estaleiro.Core.Agents;

/// <summary>
/// Um subagente do Claude Code — um ficheiro com frontmatter YAML e o corpo a seguir, que é o system prompt dele.
/// <c>name</c> e <c>description</c> são os únicos obrigatórios; <c>tools</c> e <c>model</c> são opcionais, e as chaves
/// desconhecidas guardam-se tal e qual, porque o ficheiro é o contrato com o Claude Code e com mais quem o leia.
/// </summary>
public sealed partial record AgentDefinition(
    string Name,
    string Description,
    string? Model,
    string? Tools,
    string Body,
    IReadOnlyList<string> Extra)
{
    private static readonly string[] Known = { "name", "description", "tools", "model" };

    /// <summary>Os nomes válidos do Claude Code: minúsculas, dígitos e hífens, a começar por uma letra ou dígito.</summary>
    public static bool IsValidName(string name) => NameRule().IsMatch(name);

    /// <summary>As ferramentas como lista; vazia quer dizer todas (o default do Claude Code).</summary>
    public IReadOnlyList<string> ToolList => Tools is null
        ? Array.Empty<string>()
        : Tools.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static AgentDefinition Parse(string text, string fallbackName)
    {
        // A leading BOM would stop the first line from matching "---" and the whole file would be
        // read as body.
        text = text.TrimStart('\uFEFF');
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // Frontmatter needs an opening "---" on the first line and a closing one later; without
        // the closing line the whole text becomes the body.
        var delim = lines.Length > 1 && lines[0].Trim() == "---"
            ? Array.FindIndex(lines, 1, l => l.Trim() == "---")
            : -1;
        if (delim < 0)
            return new AgentDefinition(fallbackName, "", null, null, text.Replace("\r\n", "\n").Trim(), Array.Empty<string>());

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var extra = new List<string>();
        for (var i = 1; i < delim; i++)
        {
            var line = lines[i];
            var colon = line.IndexOf(':');
            // Indented lines and lines with no key before a colon are kept verbatim in Extra so
            // ToMarkdown writes them back unchanged.
            if (line.StartsWith(' ') || line.StartsWith('\t') || colon <= 0)
            {
                extra.Add(line);
                continue;
            }
            var key = line[..colon].Trim();
            var rest = line[(colon + 1)..].Trim();
            if (!Known.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                extra.Add(line);
                // The indented continuation of an unknown key stays with it, so nested YAML under
                // it survives a save.
                while (i + 1 < delim && (lines[i + 1].StartsWith(' ') || lines[i + 1].StartsWith('\t')))
                    extra.Add(lines[++i]);
                continue;
            }
            // Block scalars are folded into one line: "|\n  a\n\n  b" gives "a b", and the empty
            // lines between are dropped.
            if (rest is "|" or ">" or "|-" or ">-" or "|+" or ">+")
            {
                // bloco: junta as linhas seguintes (todas, mesmo as vazias do meio) até ao fim do nível.
                var parts = new List<string>();
                while (i + 1 < delim && (lines[i + 1].StartsWith(' ') || lines[i + 1].StartsWith('\t') || lines[i + 1].Trim().Length == 0))
                    parts.Add(lines[++i].Trim());
                map[key] = string.Join(' ', parts.Where(p => p.Length > 0));
                continue;
            }
            if (rest.Length == 0)
            {
                // valor escrito por baixo, como lista — o YAML válido que o Claude Code lê.
                var items = new List<string>();
                // A list written below the key becomes comma text, e.g. "- Read" and "- 'Grep'"
                // give "Read, Grep".
                while (i + 1 < delim && lines[i + 1].TrimStart().StartsWith('-'))
                    items.Add(Unquote(lines[++i].TrimStart()[1..].Trim()));
                // Otherwise a plain value written on the indented lines below is folded into one
                // line, as YAML reads it: "\n  a\n  b" gives "a b".
                var list = items.Count > 0;
                while (!list && i + 1 < delim && (lines[i + 1].StartsWith(' ') || lines[i + 1].StartsWith('\t')))
                    items.Add(lines[++i].Trim());
                rest = string.Join(list ? ", " : " ", items);
            }
            else if (rest[0] is '"' or '\'')
            {
                // escalar entre aspas, que pode dar a volta à linha sem avisar.
                // A comment after the closing quote is cut first, so the keys below stay keys.
                if (QuotedThenComment().Match(rest) is { Success: true } m)
                    rest = m.Groups[1].Value;
                while (!Closed(rest) && i + 1 < delim)
                    rest = rest + " " + lines[++i].Trim();
            }
            else if (rest.IndexOf(" #", StringComparison.Ordinal) is int h and >= 0)
            {
                // A comment is cut only when " #" appears; "a#b" stays whole, and quoted values
                // are never cut.
                rest = rest[..h].TrimEnd();
            }
            // A flow list such as "[Read, \"Grep\"]" becomes "Read, Grep", in the same form as a
            // block list.
            if (rest.Length >= 2 && rest[0] == '[' && rest[^1] == ']')
                rest = string.Join(", ", rest[1..^1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Unquote));
            map[key] = Unquote(rest);
        }
        var body = string.Join('\n', lines.Skip(delim + 1)).Trim();
        map.TryGetValue("model", out var model);
        map.TryGetValue("tools", out var tools);
        map.TryGetValue("name", out var name);
        // A missing or empty name falls back to the file name; "inherit" and an empty model both
        // become null, so ToMarkdown leaves model out.
        return new AgentDefinition(
            name is { Length: > 0 } ? name : fallbackName,
            map.GetValueOrDefault("description") ?? "",
            model is { Length: > 0 } && !model.Equals("inherit", StringComparison.OrdinalIgnoreCase) ? model : null,
            tools is { Length: > 0 } ? tools : null,
            body,
            extra);
    }

    public string ToMarkdown()
    {
        var sb = new StringBuilder("---\n");
        sb.Append("name: ").Append(Name).Append('\n');
        sb.Append("description: ").Append(Yaml(Description)).Append('\n');
        if (Tools is { Length: > 0 }) sb.Append("tools: ").Append(Tools).Append('\n');
        if (Model is { Length: > 0 }) sb.Append("model: ").Append(Model).Append('\n');
        foreach (var line in Extra)
            sb.Append(line).Append('\n');
        // A blank line always separates the header from the body, and the body is trimmed, so
        // saving twice gives the same text.
        sb.Append("---\n\n").Append(Body.Trim()).Append('\n');
        return sb.ToString();
    }

    /// <summary>Um escalar entre aspas está fechado quando acaba na mesma aspa e, entre aspas duplas, essa aspa não vem escapada.</summary>
    private static bool Closed(string v)
        => v.Length >= 2 && v[^1] == v[0] && (v[0] == '\'' || (v.Length - 1 - v[..^1].TrimEnd('\\').Length) % 2 == 0);

    private static string Unquote(string v)
    {
        if (v.Length < 2) return v;
        if (v[0] == '\'' && v[^1] == '\'') return v[1..^1].Replace("''", "'");
        if (v[0] != '"' || v[^1] != '"') return v;
        var sb = new StringBuilder();
        for (var i = 1; i < v.Length - 1; i++)
        {
            // Only \n and \t are translated; any other escaped character is kept as the character
            // itself, so \" gives " and \\ gives \.
            if (v[i] == '\\' && i + 1 < v.Length - 1)
                sb.Append(v[++i] switch { 'n' => '\n', 't' => '\t', var c => c });
            else
                sb.Append(v[i]);
        }
        return sb.ToString();
    }

    /// <summary>Aspas só onde o YAML as pede; sem aspas, as quebras de linha passam a espaços.</summary>
    private static string Yaml(string v)
    {
        // A value with leading or trailing spaces is quoted so they survive; an empty value is
        // written bare.
        var quoted = v.Length > 0
            && (v.Contains(": ") || v.Contains(" #")
                || v[0] is '!' or '#' or '"' or '%' or '&' or '\'' or '*' or '>' or '@' or '[' or '`' or '{' or '|'
                || v != v.Trim());
        if (!quoted) return v.Replace('\n', ' ');
        // The backslash is escaped first; otherwise the backslashes added for quotes and newlines
        // would be doubled.
        return "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
    }

    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}$")]
    private static partial Regex NameRule();

    [GeneratedRegex("""^("(?:[^"\\]|\\.)*"|'(?:[^']|'')*')\s+#""")]
    private static partial Regex QuotedThenComment();
}
