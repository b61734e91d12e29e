/*
 * Walks folder trees and decides, for each folder, which development stacks its marker files
 * indicate and which run and debug shell commands it should launch. Scan recurses through SubDirs
 * up to MaxDepth and keeps only folders that are projects or contain projects. Detect lists stack
 * keys from marker files. Commands picks the first stack in Priority, asks Detected for its
 * default commands and puts per-folder overrides from Config on top. File access goes through
 * SafeFiles and ReadText, which turn IO errors into empty results, so an unreadable folder looks
 * like an empty one.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.IO;

namespace Doca;

/// <summary>Detecta a stack e os comandos reais de uma pasta.</summary>
internal static partial class Scanner
{
    /// <summary>
    /// Compared case-insensitively, so Node_Modules or BIN are skipped as well.
    /// </summary>
    static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "build", "dist", "out", "target",
        "coverage", "packages", "__pycache__", "venv", "env", "Pods", "DerivedData",
    };

    // Quando uma pasta junta stacks (ex.: .NET + Flutter), o clique é do .NET.
    static readonly string[] Priority = ["dotnet", "flutter", "dart", "node", "python", "platformio", "docker"];

    /// <summary>
    /// Scan only descends while depth is below this value, so a folder at depth 6 is still
    /// examined, but its subfolders are not.
    /// </summary>
    const int MaxDepth = 6;

    /// <remarks>GetFullPath resolve ".." e caminhos relativos.</remarks>
    public static string? Normalize(string path)
    {
        // Blank input yields null, the same value as an invalid path, so callers handle a single
        // failure value.
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // Spaces are trimmed before quotes, so a pasted path wrapped in quotes with
            // surrounding spaces still resolves.
            var full = Path.GetFullPath(path.Trim().Trim('"'));
            // Trailing separators are removed, so a folder typed with or without a final slash
            // normalizes the same; a length of 3 or less is a drive root such as C:\ and keeps its
            // slash.
            return full.Length > 3 ? full.TrimEnd('\\', '/') : full; // "C:\" fica com a barra
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    public static Node? Scan(string dir, int depth, Config cfg, bool isRoot = false)
    {
        // Children are scanned first, so a folder can be kept only because some descendant is a
        // project.
        var kids = new List<Node>();
        if (depth < MaxDepth)
            foreach (var sub in SubDirs(dir))
                if (Scan(sub, depth + 1, cfg) is { } child) kids.Add(child);

        var stacks = Detect(dir);
        // A non-root folder with no stack and no surviving children returns null; the root is
        // always returned, even when empty.
        if (stacks.Length == 0 && kids.Count == 0 && !isRoot) return null;

        // Leaves sort before folders that have children, and names compare case-insensitively
        // within each group; for example, leaves api and Web with a parent folder apps give api,
        // Web, apps.
        kids.Sort((a, b) => (a.Children.Count > 0).CompareTo(b.Children.Count > 0) switch
        {
            0 => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
            var c => c,
        });

        // Folders without a stack get default, meaning null commands and false override flags;
        // Config overrides are not consulted for them.
        var (run, debug, runOverridden, debugOverridden) = stacks.Length > 0 ? Commands(dir, stacks, cfg) : default;

        var leaf = Path.GetFileName(dir);
        // A drive root has an empty file name, so the full path serves as its name.
        return new Node(leaf is { Length: > 0 } ? leaf : dir, dir, stacks.Length > 0, stacks, run, debug, runOverridden, debugOverridden, kids);
    }

    /// <summary>Usa o nome da raiz também, para a árvore não mostrar a letra da unidade.</summary>
    public static string DisplayName(string dir)
    {
        var leaf = Path.GetFileName(dir);
        return leaf is { Length: > 0 } ? leaf : dir;
    }

    /// <summary>Uma linha da busca: projeto reconhecido ou pasta comum.</summary>
    public static Item Item(DirectoryInfo d, Config cfg)
    {
        var stacks = Detect(d.FullName);
        var (run, debug, runOverridden, debugOverridden) = stacks.Length > 0 ? Commands(d.FullName, stacks, cfg) : default;
        // Same detection as Scan, but without recursion; the last flag only tells whether any
        // non-skipped subfolder exists.
        return new Item(DisplayName(d.FullName), d.FullName, stacks.Length > 0, stacks, run, debug, runOverridden, debugOverridden, d.LastWriteTime, SubDirs(d.FullName).Any());
    }

    public static IEnumerable<string> SubDirs(string dir)
    {
        try
        {
            // Drops names starting with a dot, names in Skip, and hidden, system or reparse-point
            // folders. ToList enumerates inside the try, so access errors are caught here and not
            // during a later iteration.
            return new DirectoryInfo(dir).EnumerateDirectories()
                .Where(d => !d.Name.StartsWith('.') && !Skip.Contains(d.Name) &&
                            (d.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                .Select(d => d.FullName)
                .ToList();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { return []; }
    }

    /// <remarks>
    /// Padrões com '*' passam por <see cref="SafeFiles"/> só no nível de cima; os demais
    /// são um <c>File.Exists</c> direto.
    /// </remarks>
    public static string[] Detect(string dir)
    {
        // Each stack is added at most once, in a fixed order; git is recorded but is absent from
        // Priority, so it never chooses commands.
        var stacks = new List<string>();

        static bool Has(string dir, string pat) =>
            pat.Contains('*') ? SafeFiles(dir, pat).Any() : File.Exists(Path.Combine(dir, pat));

        if (Has(dir, "*.csproj") || Has(dir, "*.sln")) stacks.Add("dotnet");
        // A pubspec containing the text sdk: flutter is Flutter, otherwise Dart; an unreadable
        // pubspec reads as empty and counts as Dart.
        if (Has(dir, "pubspec.yaml"))      stacks.Add(ReadText(Path.Combine(dir, "pubspec.yaml")).Contains("sdk: flutter") ? "flutter" : "dart");
        if (Has(dir, "package.json"))      stacks.Add("node");
        if (Has(dir, "pyproject.toml") || Has(dir, "requirements.txt")) stacks.Add("python");
        if (Has(dir, "platformio.ini"))    stacks.Add("platformio");
        if (Has(dir, "docker-compose.yml") || Has(dir, "docker-compose.yaml") || Has(dir, "compose.yaml")) stacks.Add("docker");
        // A .git file, as used by git worktrees and submodules, counts the same as a .git folder.
        if (Directory.Exists(Path.Combine(dir, ".git")) || File.Exists(Path.Combine(dir, ".git"))) stacks.Add("git");

        return [.. stacks];
    }

    /// <summary>Leitura rápida pra mostrar o que a pasta abriria, sem varrer a árvore inteira.</summary>
    public static (string? Run, string? Debug) DetectedFor(string dir)
    {
        // Passes a new Config instead of the saved one, so the result reflects detection rather
        // than stored overrides.
        var (run, debug, _, _) = Commands(dir, Detect(dir), new Config());
        return (run, debug);
    }

    /// <summary>Comandos da stack principal, com os overrides salvos por cima.</summary>
    public static (string? Run, string? Debug, bool RunOverridden, bool DebugOverridden) Commands(string dir, string[] stacks, Config cfg)
    {
        // The first stack in Priority order wins; for example, [node, dotnet, git] picks dotnet,
        // and a folder with only git gets null for both commands.
        var main = Priority.FirstOrDefault(s => stacks.Contains(s));
        var (run, debug) = main is null ? (null, null) : Detected(dir, main);
        cfg.Overrides.TryGetValue(dir, out var ov);
        // Each command is overridden on its own: an override holding only Run keeps the detected
        // Debug and reports RunOverridden true and DebugOverridden false.
        return (ov?.Run ?? run, ov?.Debug ?? debug, ov?.Run != null, ov?.Debug != null);
    }

    private static (string? Run, string? Debug) Detected(string dir, string stack)
    {
        switch (stack)
        {
            case "dotnet":
                // A csproj directly in the folder decides alone, and subfolders are not searched
                // when one is present.
                if (SafeFiles(dir, "*.csproj").FirstOrDefault() is { } rootProj)
                {
                    var csproj = ReadText(rootProj);
                    // The test check runs before the executable check, so a test project that also
                    // declares OutputType Exe still maps to dotnet test.
                    return IsTest(csproj) ? ("dotnet test", "dotnet watch test")
                         : IsExe(csproj)  ? ("dotnet run -c Release", "dotnet watch run")
                         : (null, null); // projeto de biblioteca na raiz: o resto da árvore decide
                }
                // Searches nested folders for executable non-test projects and puts web SDK
                // projects first; the chosen path is made relative to dir and quoted in both
                // commands.
                if (SafeFiles(dir, "*.csproj", SearchOption.AllDirectories)
                        .Select(f => (File: f, Text: ReadText(f)))
                        .Where(p => IsExe(p.Text) && !IsTest(p.Text))
                        .OrderBy(p => p.Text.Contains("Microsoft.NET.Sdk.Web") ? 0 : 1)
                        .Select(p => Path.GetRelativePath(dir, p.File))
                        .FirstOrDefault() is { } proj)
                    return ($"dotnet run --project \"{proj}\" -c Release", $"dotnet watch run --project \"{proj}\"");
                return (null, null);

            case "flutter":
                return ("flutter run --release", "flutter run");

            case "dart":
                return ("dart run", "dart run --enable-asserts");

            case "node":
                JsonObject? scripts;
                // Malformed JSON, an unreadable file read as empty text, or a missing scripts
                // object leaves scripts null, and then both commands come out null.
                try { scripts = JsonNode.Parse(ReadText(Path.Combine(dir, "package.json")))?["scripts"] as JsonObject; }
                catch (System.Text.Json.JsonException) { scripts = null; }
                // Lockfiles choose the runner in the order pnpm, yarn, bun, with npm as the
                // fallback.
                var runner = File.Exists(Path.Combine(dir, "pnpm-lock.yaml")) ? "pnpm"
                           : File.Exists(Path.Combine(dir, "yarn.lock")) ? "yarn"
                           : File.Exists(Path.Combine(dir, "bun.lockb")) || File.Exists(Path.Combine(dir, "bun.lock")) ? "bun" : "npm";
                bool S(string n) => scripts?.ContainsKey(n) == true;
                // Run prefers start, preceded by build when both exist, and falls back to dev;
                // Debug prefers dev and falls back to start. For example, scripts build and start
                // with yarn.lock give the run command yarn run build && yarn run start and the
                // debug command yarn run start.
                return (S("start") ? S("build") ? $"{runner} run build && {runner} run start" : $"{runner} run start"
                      : S("dev") ? $"{runner} run dev" : null,
                        S("dev") ? $"{runner} run dev" : S("start") ? $"{runner} run start" : null);

            case "python":
                // The first existing entry file in this order wins; manage.py gets runserver
                // appended, giving python -X dev manage.py runserver for debug.
                var main = new[] { "main.py", "app.py", "run.py", "manage.py" }.FirstOrDefault(f => File.Exists(Path.Combine(dir, f)));
                if (main is null) return (null, null);
                var extra = main == "manage.py" ? " runserver" : "";
                return ($"python {main}{extra}", $"python -X dev {main}{extra}");

            case "platformio":
                return ("pio run -t upload", "pio run -t upload && pio device monitor");

            case "docker":
                return ("docker compose up", "docker compose up --build");

            default:
                return (null, null);
        }
    }

    /// <summary>
    /// Plain substring checks on the project text, with no XML parsing; both &lt;OutputType&gt;Exe
    /// and &lt;OutputType&gt;WinExe match.
    /// </summary>
    static bool IsExe(string csproj) =>
        csproj.Contains("Microsoft.NET.Sdk.Web") || csproj.Contains("Microsoft.NET.Sdk.Worker") ||
        csproj.Contains("Microsoft.NET.Sdk.BlazorWebAssembly") ||
        csproj.Contains("<OutputType>Exe") || csproj.Contains("<OutputType>WinExe");

    static bool IsTest(string csproj) =>
        csproj.Contains("Microsoft.NET.Test.Sdk") || csproj.Contains("<IsTestProject>true");

    static IEnumerable<string> SafeFiles(string dir, string pattern, SearchOption opt = SearchOption.TopDirectoryOnly)
    {
        try
        {
            // ToList enumerates inside the try so errors surface here; a missing folder raises
            // DirectoryNotFoundException, which is an IOException, and yields an empty list.
            return Directory.EnumerateFiles(dir, pattern,
                    new EnumerationOptions
                    {
                        RecurseSubdirectories = opt == SearchOption.AllDirectories,
                        // csproj em microsserviço (gateway/) fica em projeto/src/X.csproj — 2 níveis.
                        MaxRecursionDepth = 2,
                        IgnoreInaccessible = true,
                    }).ToList();
        }
        catch (IOException) { return []; }
    }

    static string ReadText(string file)
    {
      // Missing or unreadable files read as empty text, which callers see as having no marker
      // content.
      try { return File.ReadAllText(file); } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; }
    }
}
