/*
 * Builds the case-insensitive, deduplicated and sorted list of slash commands a session can offer,
 * by scanning command and skill folders on disk and then appending the fixed bundled and native
 * lists. Command files take their name from their path under the commands folder. Skill folders
 * take their name from the SKILL.md frontmatter or, failing that, from the folder name. Scan order
 * decides precedence, because the first entry for a name is kept. A folder or file that throws an
 * I/O or access error contributes nothing instead of failing the whole list.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Estaleiro.Core.Claude;

/// <summary>Um comando do catálogo: o nome sem a barra, uma descrição curta e a origem.</summary>
public sealed record SlashCommand(string Name, string Description, string Kind);

/// <summary>
/// O catálogo dos comandos do Claude para uma sessão: os comandos e skills do projeto e os pessoais,
/// as skills do perfil e do plugin, as skills embutidas no Claude e os comandos nativos.
/// </summary>
public static partial class SlashCommands
{
    // Comandos nativos do Claude Code.
    private static readonly (string Name, string Description)[] Native =
    [
        ("add-dir", "Dar a esta sessão acesso a outra pasta"),
        ("agents", "Ver, criar e editar os subagentes"),
        ("auto-mode-setup", "Configurar o modo automático de permissões"),
        ("autocompact", "Ligar ou desligar a compactação automática do contexto"),
        ("clear", "Começar uma conversa nova, com o contexto limpo"),
        ("color", "Mudar a cor desta sessão no terminal"),
        ("compact", "Resumir a conversa para liberar contexto"),
        ("config", "Abrir as configurações do Claude Code"),
        ("context", "Ver como o contexto está sendo usado"),
        ("doctor", "Verificar a instalação do Claude Code"),
        ("effort", "Escolher o nível de esforço do modelo"),
        ("exit", "Sair do claude (Enter na aba reabre a mesma sessão)"),
        ("export", "Exportar a conversa"),
        ("fast", "Ligar ou desligar o modo rápido"),
        ("goal", "Definir um objetivo para a sessão"),
        ("help", "Ajuda do Claude Code"),
        ("hooks", "Ver os hooks configurados"),
        ("init", "Criar o CLAUDE.md do projeto"),
        ("insights", "Relatório sobre o uso das suas sessões"),
        ("login", "Entrar numa conta"),
        ("logout", "Sair da conta"),
        ("mcp", "Ver e gerenciar os servidores MCP"),
        ("memory", "Editar a memória (os arquivos CLAUDE.md)"),
        ("model", "Trocar o modelo"),
        ("output-style", "Escolher o estilo das respostas"),
        ("permissions", "Ver e mudar as permissões das ferramentas"),
        ("plugin", "Instalar e gerenciar plugins"),
        ("recap", "Resumo do que aconteceu na sessão"),
        ("reload-plugins", "Recarregar os plugins"),
        ("reload-skills", "Recarregar as skills"),
        ("rename", "Renomear a sessão"),
        ("resume", "Retomar outra conversa"),
        ("rewind", "Voltar a conversa (e o código) a um ponto anterior"),
        ("security-review", "Revisão de segurança das mudanças do branch"),
        ("skill-doctor", "Diagnosticar as skills instaladas"),
        ("status", "Versão, conta, modelo e conexões"),
        ("ultrareview", "Revisão profunda do branch na nuvem, com vários agentes (cobrada)"),
        ("usage", "Uso e limites da conta"),
    ];

    public static IReadOnlyList<SlashCommand> For(
        string projectDir, string? configDir, string userClaudeDir, string? pluginDir)
    {
        // Case-insensitive keys make "Deploy" and "deploy" the same entry, so only the first one
        // scanned survives.
        var all = new Dictionary<string, SlashCommand>(StringComparer.OrdinalIgnoreCase);
        // Num nome repetido fica o primeiro que entrou.
        void Add(string name, string description, string kind)
        {
            if (name.Length > 0 && !all.ContainsKey(name))
                all[name] = new SlashCommand(name, Short(description), kind);
        }

        void Scan(string dir, string prefix)
        {
            foreach (var skill in SafeDirs(dir))
            {
                // "synced" is skipped here because it is scanned separately below with a publisher
                // prefix; dot-folders are also ignored.
                if (Path.GetFileName(skill) == "synced" || Path.GetFileName(skill).StartsWith('.')) continue;
                var file = Path.Combine(skill, "SKILL.md");
                if (!File.Exists(file)) continue;
                var (name, description) = Frontmatter(file);
                // The prefix namespaces the name, e.g. a plugin skill folder "deploy" without a
                // frontmatter name becomes "estaleiro:deploy".
                Add(prefix + (name ?? Path.GetFileName(skill)), description ?? "", "skill");
            }
        }

        void ScanCommands(string dir)
        {
            if (!Directory.Exists(dir)) return;
            IEnumerable<string> files;
            // ToList forces the recursive enumeration inside the try, so an access error in a
            // subfolder is caught here and not in the loop below.
            try { files = Directory.EnumerateFiles(dir, "*.md", SearchOption.AllDirectories).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
            foreach (var file in files)
            {
                // Subfolders become colon-separated segments, e.g. commands\git\commit.md yields
                // "git:commit".
                var name = Path.ChangeExtension(Path.GetRelativePath(dir, file), null)
                    .Replace('\\', ':').Replace('/', ':');
                var (_, description) = Frontmatter(file);
                // The description falls back from the frontmatter, to the first body line, to a
                // fixed label.
                Add(name, description ?? FirstLine(file) ?? "Comando personalizado", "seu");
            }
        }

        // Precedence follows this order: project, then user, then profile, then plugin, then
        // bundled, then native. A project command named "help" therefore hides the native help.
        ScanCommands(Path.Combine(projectDir, ".claude", "commands"));
        Scan(Path.Combine(projectDir, ".claude", "skills"), "");
        ScanCommands(Path.Combine(userClaudeDir, "commands"));
        Scan(Path.Combine(userClaudeDir, "skills"), "");
        if (!string.IsNullOrEmpty(configDir))
        {
            Scan(Path.Combine(configDir, "skills"), "");
            var synced = Path.Combine(configDir, "skills", "synced");
            // Each publisher subfolder under synced is treated as its own skills root.
            if (Directory.Exists(synced))
                foreach (var publisher in SafeDirs(synced))
                    Scan(publisher, "anthropic-skills:");
        }
        if (!string.IsNullOrEmpty(pluginDir))
            Scan(Path.Combine(pluginDir, "skills"), "estaleiro:");

        foreach (var (name, description) in Bundled)
            Add(name, description, "skill");
        foreach (var (name, description) in Native)
            Add(name, description, "comando");

        // The result is ordered by name, ignoring case. Kind is "skill", "seu" or "comando"
        // depending on the source.
        return [.. all.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)];
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        if (!Directory.Exists(dir)) return [];
        // ToList materializes the listing inside the try so enumeration errors fall into the empty
        // result.
        try { return Directory.EnumerateDirectories(dir).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    // name e description do frontmatter YAML de um SKILL.md ou de um command .md do Claude.
    public static (string? Name, string? Description) Frontmatter(string file)
    {
        string[] head;
        // Only the first 60 lines are read, so a field placed after that is never seen.
        try { head = File.ReadLines(file).Take(60).ToArray(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return (null, null); }
        // Frontmatter counts only when the very first line is "---". Otherwise both fields come
        // back null.
        if (head.Length == 0 || head[0].Trim() != "---") return (null, null);
        string? name = null, description = null;
        // The line index is kept so a block value can read the lines after its key. Parsing stops
        // at the closing "---".
        foreach (var (raw, at) in head.Select((l, n) => (l, n)).Skip(1))
        {
            if (raw.Trim() == "---") break;
            // The pattern is anchored at column zero, so indented keys such as nested name fields
            // do not match.
            var m = Field().Match(raw);
            if (!m.Success) continue;
            // Example: "description: >" followed by "  Run the" and "  build" gives "Run the
            // build".
            var value = m.Groups[2].Value.Trim();
            // A block value ("description: >" or "|") or one written below the key is the indented
            // lines that follow, folded into one line.
            if (value is "" or "|" or ">" or "|-" or ">-" or "|+" or ">+")
                value = string.Join(' ', head.Skip(at + 1).TakeWhile(l => l.StartsWith(' ') || l.StartsWith('\t') || l.Trim().Length == 0)
                    .Select(l => l.Trim()).Where(l => l.Length > 0));
            // Only a matching pair of outer quotes is removed, and only \" is unescaped: "\"Run
            // it\"" becomes Run it.
            if (value.Length >= 2 && (value[0] == '"' && value[^1] == '"' || value[0] == '\'' && value[^1] == '\''))
                value = value[1..^1].Replace("\\\"", "\"");
            // If a key appears twice, the later value overwrites the earlier one.
            if (m.Groups[1].Value == "name") name = value;
            else if (m.Groups[1].Value == "description") description = value;
        }
        // Blank values turn into null so callers use their own fallbacks.
        return (string.IsNullOrWhiteSpace(name) ? null : name, string.IsNullOrWhiteSpace(description) ? null : description);
    }

    private static string? FirstLine(string file)
    {
        try
        {
            // Lines are trimmed first, so an indented "---" still counts as a fence.
            var lines = File.ReadLines(file).Select(l => l.Trim()).ToList();
            // A closed frontmatter block is skipped, so the label comes from the body.
            var body = lines.Count > 0 && lines[0] == "---" ? lines.FindIndex(1, l => l == "---") + 1 : 0;
            // Leading '#' marks are stripped, so "# Deploy app" yields "Deploy app". With an
            // unclosed frontmatter, FindIndex returns -1, body becomes 0 and "---" lines are
            // filtered out.
            return lines.Skip(body).Select(l => l.TrimStart('#').Trim()).FirstOrDefault(l => l.Length > 0 && l != "---");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Um rótulo de menu, não a descrição inteira: uma frase, até ~120 caracteres.</summary>
    public static string Short(string text)
    {
        // Every run of whitespace, including line breaks, collapses to a single space.
        var s = Spaces().Replace(text, " ").Trim();
        var cut = s.IndexOf(". ", StringComparison.Ordinal);
        // The cut is made only after index 10, so an early "e.g. " survives. "Runs the build. Then
        // deploys." has its ". " at index 14 and becomes "Runs the build.".
        if (cut > 10) s = s[..(cut + 1)];
        // Over 120 characters, the text keeps 117 characters, drops trailing spaces and gains an
        // ellipsis, which gives at most 118 characters.
        return s.Length <= 120 ? s : s[..117].TrimEnd() + "…";
    }

    /// <summary>
    /// Group 1 is the key and group 2 is the rest of the line after the colon and any spaces.
    /// </summary>
    [GeneratedRegex("""^(name|description):\s*(.*)$""")]
    private static partial Regex Field();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    // Skills que já vêm com o Claude Code.
    private static readonly (string Name, string Description)[] Bundled =
    [
        ("batch", "Aplicar a mesma mudança em muitos lugares, em lote"),
        ("claude-api", "Referência da API do Claude e do SDK da Anthropic"),
        ("code-review", "Revisar o diff ou um PR atrás de bugs"),
        ("dataviz", "Gráficos, dashboards e visualizações de dados"),
        ("debug", "Investigar um bug de forma sistemática"),
        ("deep-research", "Pesquisa aprofundada, cruzando várias fontes"),
        ("fewer-permission-prompts", "Liberar os comandos de leitura mais usados, para pedir menos permissão"),
        ("loop", "Repetir um pedido em intervalos"),
        ("plugin-authoring", "Criar um mod do Claude (tema, painel, comando, hook)"),
        ("run", "Rodar o app do projeto para ver uma mudança funcionando"),
        ("schedule", "Agendar tarefas que rodam na nuvem"),
        ("simplify", "Simplificar e limpar o código alterado"),
        ("update-config", "Configurar o Claude Code: settings.json, hooks, permissões"),
        ("verify", "Conferir se uma mudança funciona de verdade"),
    ];
}
