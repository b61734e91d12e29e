using System.Text;
using System.Text.Json;

namespace Estaleiro.Core.Maps;

/// <summary>
/// Memória do projeto: monta e lê o grafo deste código com o graphify.
/// </summary>
public static partial class ProjectMap
{
    /// <summary>O que não entra no mapa: código de terceiro, minificado, gerado.</summary>
    private static readonly string[] IgnoreLines =
    [
        "# Criado pelo Estaleiro: o que não entra no mapa do graphify (código de terceiros, minificado ou gerado).",
        "vendor/", "**/vendor/", "node_modules/",
        "*.min.js", "*.min.css", "*.bundle.js", "*.map",
        "bin/", "obj/", "dist/", "build/", "out/", ".next/", "coverage/",
        "*.lock", "package-lock.json"
    ];

    public const string OutName = "graphify-out";
    public const string IgnoreFile = ".graphifyignore";

    public static string OutDir(string project) => Path.Combine(project, OutName);
    public static string GraphFile(string project) => Path.Combine(OutDir(project), "graph.json");
    public static string ReportFile(string project) => Path.Combine(OutDir(project), "GRAPH_REPORT.md");
    public static string HtmlFile(string project) => Path.Combine(OutDir(project), "graph.html");

    /// <summary>Há mapa montado neste projeto.</summary>
    public static bool Exists(string project) => File.Exists(GraphFile(project));

    /// <summary>Projeto elegível: nunca uma raiz de drive nem o perfil inteiro.</summary>
    public static bool Allowed(string project, string userProfile)
    {
        // Trailing separators are trimmed on both sides so "C:\" and "C:" (or "/home/u/" and
        // "/home/u") compare equal.
        var path = Path.GetFullPath(project);
        var full = path.TrimEnd('\\', '/');
        var root = Path.GetPathRoot(path)?.TrimEnd('\\', '/');
        // The root comparison is case-sensitive, unlike the profile comparison below.
        if (full == root) return false;
        return !string.Equals(full, Path.GetFullPath(userProfile).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Prepara o que não entra no mapa (código de vendor, minificado, gerado).</summary>
    public static void Prepare(string project)
    {
        var ignore = Path.Combine(project, IgnoreFile);
        // An existing ignore file is never overwritten, so entries added to it by hand survive.
        if (!File.Exists(ignore))
            File.WriteAllText(ignore, string.Join("\n", IgnoreLines) + "\n");

        var gitDir = Path.Combine(project, ".git");
        if (!Directory.Exists(gitDir)) return;
        var infoDir = Path.Combine(gitDir, "info");
        Directory.CreateDirectory(infoDir);
        var exclude = Path.Combine(infoDir, "exclude");
        var present = File.Exists(exclude)
            ? File.ReadAllLines(exclude).Select(l => l.Trim()).ToHashSet()
            : new HashSet<string>();
        // Lines are compared trimmed, so an entry already present with surrounding spaces is not
        // added again; running this twice appends nothing.
        var missing = new[] { OutName + "/", IgnoreFile }.Where(l => !present.Contains(l)).ToList();
        if (missing.Count == 0) return;
        var body = File.Exists(exclude) ? File.ReadAllText(exclude) : "";
        // Without this newline the first appended entry would join the last existing line and
        // neither pattern would match.
        if (body.Length > 0 && !body.EndsWith('\n')) body += "\n";
        File.WriteAllText(exclude, body + string.Join('\n', missing) + "\n");
    }

    /// <summary>
    /// As duas construções em ordem. Cada uma é um processo do graphify com caminho
    /// e argumentos separados — nada de uma linha só partida no branco (Program Files).
    /// </summary>
    public static IReadOnlyList<string[]> BuildArgs(string project) =>
        [
            ["extract", project, "--code-only"],
            ["cluster-only", project, "--no-label"]
        ];

    public static string[] UpdateArgs(string project) => ["update", project];

    /// <summary>O resumo do mapa montado, ou null se não há (ou não dá para ler agora).</summary>
    public static MapSummary? ReadSummary(string project)
    {
        var file = ReportFile(project);
        if (!File.Exists(file)) return null;
        string report;
        // A report being written at the same moment can throw; that is treated as no summary
        // rather than an error.
        try { report = File.ReadAllText(file); }
        catch (IOException) { return null; }
        return ParseReport(report, File.GetLastWriteTimeUtc(file));
    }

    public static MapSummary? ParseReport(string report, DateTime builtUtc)
    {
        var size = SizeLine().Match(report);
        // Separators are stripped, not parsed: "1.234" and "1,234" both read as 1234, so a decimal
        // value would be misread as a whole number.
        int N(int i) => int.Parse(size.Groups[i].Value.Replace(".", "").Replace(",", ""),
            System.Globalization.CultureInfo.InvariantCulture);
        // N is only called after this check, so it never touches the groups of a failed match.
        if (!size.Success) return null;
        var hubs = new List<string>();
        var at = report.IndexOf("## God Nodes", StringComparison.Ordinal);
        if (at >= 0)
        {
            // Searching from at + 3 skips the heading's own "## ", so the section ends at the next
            // level-two heading or at the end of the report.
            var next = report.IndexOf("\n## ", at + 3, StringComparison.Ordinal);
            var section = next >= 0 ? report[at..next] : report[at..];
            foreach (System.Text.RegularExpressions.Match h in HubLine().Matches(section))
                if (!hubs.Contains(h.Groups[1].Value)) hubs.Add(h.Groups[1].Value);
        }
        return new MapSummary(N(1), N(2), N(3), hubs, builtUtc);
    }

    /// <summary>
    /// O texto que é mandado em cada início de Claude Code (hook SessionStart:
    /// additionalContext): diz que o mapa existe e como usá-lo, para o Claude consultar
    /// o grafo em vez de procurar às cegas.
    /// </summary>
    public static string SessionContext(string project, MapSummary s, DateTime nowUtc)
    {
        var since = nowUtc - s.BuiltUtc;
        // Each unit is truncated: 90 minutes reads "há 1 h", 47 hours "há 1 dias".
        var age = since.TotalMinutes < 2 ? "agora há pouco"
                : since.TotalHours < 1 ? $"há {(int)since.TotalMinutes} min"
                : since.TotalDays < 1 ? $"há {(int)since.TotalHours} h"
                : $"há {(int)since.TotalDays} dias";
        var sb = new StringBuilder();
        sb.Append("Memória do projeto (graphify): ")
          .Append($"este projeto tem um mapa do código em {OutName}/ ")
          .Append($"({s.Nodes} nós, {s.Edges} ligações, {s.Communities} comunidades; atualizado {age}). ")
          .Append("Use o mapa antes de procurar no código às cegas: ")
          .Append("`graphify query \"<pergunta>\"` mostra o que se relaciona com a pergunta (arquivo e linha); ")
          .Append("`graphify explain \"<símbolo>\"`, um símbolo e suas ligações; ")
          .Append("`graphify path \"A\" \"B\"`, como duas partes se conectam; ")
          .Append("`graphify affected \"<símbolo>\"`, o que depende dele. ")
          .Append($"A visão geral (núcleos e comunidades) está em {OutName}/{Path.GetFileName(ReportFile(""))}. ")
          .Append("O Estaleiro atualiza o mapa sozinho ao fim de cada turno: não rode graphify update nem extract.");
        if (s.Hubs.Count > 0)
            sb.Append(" Núcleos do projeto: ").Append(string.Join(", ", s.Hubs.Take(10))).Append('.');
        return sb.ToString();
    }

    /// <summary>A resposta do hook SessionStart do Claude Code.</summary>
    public static string SessionStartReply(string context) =>
        JsonSerializer.Serialize(new
        {
            hookSpecificOutput = new { hookEventName = "SessionStart", additionalContext = context }
        });

    /// <summary>
    /// Onde está o graphify: (1) no PATH; (2) em Python\Python3NNN\Scripts\ sob appData;
    /// (3) em Programs\Python\Python3NNN\Scripts\ sob localAppData — útil quando quem
    /// instalou não pôs o Scripts no PATH. Nos casos (2)/(3) vence a versão mais nova;
    /// erro de acesso ao varrer as pastas é ignorado.
    /// </summary>
    public static string? Locate(string pathEnv, string? appData = null, string? localAppData = null)
    {
        // A PATH hit returns at once, before any Python folder is scanned, so PATH order decides
        // and no version comparison happens here.
        foreach (var dir in (pathEnv ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string candidate;
            // Path.Combine throws ArgumentException on some malformed PATH entries; such an entry
            // is skipped instead of aborting the search.
            try { candidate = Path.Combine(dir.Trim('"'), "graphify.exe"); }
            catch (ArgumentException) { continue; }
            if (File.Exists(candidate)) return candidate;
        }
        string?[] pyRoots =
            [
                string.IsNullOrEmpty(appData) ? null : Path.Combine(appData!, "Python"),
                string.IsNullOrEmpty(localAppData) ? null : Path.Combine(localAppData!, "Programs", "Python")
            ];
        var candidates = new List<(int minor, int root, string file)>();
        for (var r = 0; r < pyRoots.Length; r++)
        {
            var pyRoot = pyRoots[r];
            if (pyRoot is null || !Directory.Exists(pyRoot)) continue;
            try
            {
                foreach (var versao in Directory.EnumerateDirectories(pyRoot, "Python3*"))
                {
                    // Only the digits after "Python3" are read: "Python312" gives 12, so 3.12
                    // outranks 3.9 (9). Names with a suffix after the digits fail
                    // NumberStyles.None and are skipped.
                    if (!int.TryParse(Path.GetFileName(versao).AsSpan("Python3".Length),
                            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
                            out var minor))
                        continue;
                    var file = Path.Combine(versao, "Scripts", "graphify.exe");
                    if (File.Exists(file)) candidates.Add((minor, r, file));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Highest number wins; on a tie the appData root (index 0) is preferred over localAppData
        // (index 1). No candidate gives null.
        return candidates
            .OrderByDescending(l => l.minor)
            .ThenBy(l => l.root)
            .Select(l => l.file)
            .FirstOrDefault();
    }

    /// <summary>
    /// A vista compacta do mapa que viaja: os nós mais fortes por grau e as ligações
    /// entre eles (deduplicadas, sem laço), já com a posição de cada um na lista.
    /// </summary>
    public static MapView Compact(string graphFile, int maxNodes)
    {
        using var stream = File.OpenRead(graphFile);
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;
        var nodes = root.GetProperty("nodes");
        // Both "links" and "edges" are accepted; with neither, links stays default and its
        // ValueKind is not Array, so no edges are read.
        var links = root.TryGetProperty("links", out var l) ? l
                  : root.TryGetProperty("edges", out var e) ? e
                  : default;

        var degree = new Dictionary<string, int>(StringComparer.Ordinal);
        var edges = new List<(string a, string b)>();
        if (links.ValueKind == JsonValueKind.Array)
            foreach (var ln in links.EnumerateArray())
            {
                var s = Str(ln, "source");
                var t = Str(ln, "target");
                // Self-loops and links missing either end are dropped before counting, so they add
                // nothing to any node's degree.
                if (s is null || t is null || s == t) continue;
                degree[s] = degree.GetValueOrDefault(s) + 1;
                degree[t] = degree.GetValueOrDefault(t) + 1;
                edges.Add((s, t));
            }

        var all = new List<MapNode>();
        foreach (var n in nodes.EnumerateArray())
        {
            var id = Str(n, "id");
            if (id is null) continue;
            var label = Str(n, "label") ?? id;
            var file = Str(n, "source_file");
            int? line = null;
            var loc = Str(n, "source_location");
            if (loc is not null && LineOf().Match(loc) is { Success: true } m)
                line = int.Parse(m.Groups[1].Value);
            // A node without an integer community gets -1.
            var community = n.TryGetProperty("community", out var c) && c.TryGetInt32(out var ci) ? ci : -1;
            all.Add(new MapNode(id, label, file, line, community, degree.GetValueOrDefault(id)));
        }

        // Os núcleos primeiro: grau desc, rótulo asc.
        var kept = all.OrderByDescending(n => n.Degree).ThenBy(n => n.Label, StringComparer.Ordinal)
            .Take(maxNodes).ToList();
        // ToDictionary throws if two kept nodes share an id.
        var index = kept.Select((n, i) => (n.Id, i)).ToDictionary(x => x.Id, x => x.i, StringComparer.Ordinal);
        var pairs = new HashSet<(int a, int b)>();
        foreach (var (a, b) in edges)
            if (index.TryGetValue(a, out var i) && index.TryGetValue(b, out var j))
                pairs.Add(i < j ? (i, j) : (j, i));

        // The totals are of the whole graph (every node, every non-loop link), not of the compact
        // view.
        return new MapView(all.Count, edges.Count, kept, pairs.ToArray());
    }

    private static string? Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    [System.Text.RegularExpressions.GeneratedRegex(@"([\d.,]+)\s+nodes\s+·\s+([\d.,]+)\s+edges\s+·\s+([\d.,]+)\s+communities")]
    private static partial System.Text.RegularExpressions.Regex SizeLine();

    [System.Text.RegularExpressions.GeneratedRegex(@"^\d+\.\s+`([^`]+)`", System.Text.RegularExpressions.RegexOptions.Multiline)]
    private static partial System.Text.RegularExpressions.Regex HubLine();

    [System.Text.RegularExpressions.GeneratedRegex(@"L(\d+)")]
    private static partial System.Text.RegularExpressions.Regex LineOf();
}
