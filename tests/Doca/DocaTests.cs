using System.Text.Json.Nodes;
using Doca;
using Xunit;

namespace Tests.Doca;

/// Builds folder trees under one temp folder, deleted after each test.
public abstract class DocaTemp : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temp folder, and
    /// Dispose removes it afterwards.
    /// </summary>
    protected readonly string Tmp = Directory.CreateTempSubdirectory("doca").FullName;

    /// Creates the files (a trailing '/' makes a folder) under a new folder and returns its path.
    protected string Tree(string name, params string[] files)
    {
        var dir = Path.Combine(Tmp, name);
        Directory.CreateDirectory(dir);
        foreach (var f in files)
        {
            // Each entry is "path=contents", split at the first '=' only, so the contents may hold
            // '=' (as in Sdk="..."). An entry without '=' gives an empty file. For example,
            // "pubspec.yaml=name: d" gives ("pubspec.yaml", "name: d").
            var (rel, text) = f.Split('=', 2) is [var r, var t] ? (r, t) : (f, "");
            var full = Path.Combine(dir, rel);
            // A trailing '/' creates that folder itself. Otherwise the parent is created, so
            // nested entries such as "src/App/App.csproj" work. Folders must be written with '/'
            // on every OS.
            Directory.CreateDirectory(rel.EndsWith('/') ? full : Path.GetDirectoryName(full)!);
            if (!rel.EndsWith('/')) File.WriteAllText(full, text);
        }
        return dir;
    }

    /// <summary>
    /// The delete is recursive because every Tree folder sits under Tmp.
    /// </summary>
    public void Dispose() => Directory.Delete(Tmp, true);
}

public class ScannerTests : DocaTemp
{
    /// <summary>
    /// The tuple is (run, debug, run came from an override, debug came from an override), as the
    /// override test shows. An empty Config means no overrides.
    /// </summary>
    static (string?, string?, bool, bool) Cmd(string dir, Config? cfg = null) => Scanner.Commands(dir, Scanner.Detect(dir), cfg ?? new Config());

    /// <summary>
    /// A project with OutputType Exe, so it is runnable.
    /// </summary>
    const string Exe = "App.csproj=<Project><PropertyGroup><OutputType>Exe</OutputType></PropertyGroup></Project>";

    [Fact]
    public void Scanner_Detect_Markers()
    {
        // ".git" counts as git whether it is a folder or a file.
        Assert.Equal(["dotnet", "git"], Scanner.Detect(Tree("a", "A.csproj", ".git/")));
        Assert.Equal(["dotnet", "git"], Scanner.Detect(Tree("b", "B.sln", ".git=gitdir: x")));
        // A pubspec that mentions flutter yields only "flutter", never "dart" as well.
        Assert.Equal(["flutter"], Scanner.Detect(Tree("c", "pubspec.yaml=dependencies:\n  flutter:\n    sdk: flutter")));
        Assert.Equal(["dart"], Scanner.Detect(Tree("d", "pubspec.yaml=name: d")));
        Assert.Equal(["node", "python"], Scanner.Detect(Tree("e", "package.json={}", "pyproject.toml")));
        Assert.Equal(["python", "platformio"], Scanner.Detect(Tree("f", "requirements.txt", "platformio.ini")));
        foreach (var compose in new[] { "docker-compose.yml", "docker-compose.yaml", "compose.yaml" })
            Assert.Equal(["docker"], Scanner.Detect(Tree(compose + "-dir", compose)));
        Assert.Empty(Scanner.Detect(Tree("g", "readme.md")));
    }

    [Fact]
    public void Scanner_Commands_MainStackWins() =>
        Assert.Equal(("dotnet run -c Release", "dotnet watch run", false, false), Cmd(Tree("a", Exe, "pubspec.yaml=sdk: flutter")));

    [Fact]
    public void Scanner_Commands_NoMainStack_Null()
    {
        // Git alone is no main stack, and neither is an empty stack list.
        Assert.Equal((null, null, false, false), Cmd(Tree("git", ".git/")));
        Assert.Equal((null, null, false, false), Scanner.Commands(Tree("none"), [], new Config()));
    }

    [Fact]
    public void Scanner_Commands_Node()
    {
        const string all = "package.json={\"scripts\":{\"build\":\"b\",\"start\":\"s\",\"dev\":\"d\"}}";
        // Both "build" and "start" give a run of "build && start", and "dev" gives debug. The lock
        // file picks the tool: pnpm-lock.yaml beats yarn.lock, and yarn.lock beats bun.lockb.
        Assert.Equal(("yarn run build && yarn run start", "yarn run dev", false, false), Cmd(Tree("yarn", all, "yarn.lock")));
        Assert.Equal("pnpm run dev", Cmd(Tree("pnpm", all, "yarn.lock", "pnpm-lock.yaml")).Item2);
        Assert.Equal("yarn run dev", Cmd(Tree("yarnbun", all, "yarn.lock", "bun.lockb")).Item2);
        Assert.Equal("bun run dev", Cmd(Tree("bun", all, "bun.lock")).Item2);
        // With only a "dev" script, dev serves as both run and debug. With no lock file the tool
        // is npm.
        Assert.Equal(("npm run dev", "npm run dev", false, false), Cmd(Tree("dev", "package.json={\"scripts\":{\"dev\":\"d\"}}")));
        // A malformed package.json yields no commands rather than an exception.
        Assert.Equal((null, null, false, false), Cmd(Tree("bad", "package.json={bad")));
    }

    [Fact]
    public void Scanner_Commands_Python()
    {
        // A manage.py next to requirements.txt gives runserver, and debug adds "-X dev". A bare
        // pyproject.toml gives nothing.
        Assert.Equal(("python manage.py runserver", "python -X dev manage.py runserver", false, false), Cmd(Tree("dj", "requirements.txt", "manage.py")));
        Assert.Equal((null, null, false, false), Cmd(Tree("lib", "pyproject.toml")));
    }

    [Fact]
    public void Scanner_Commands_Dotnet()
    {
        Assert.Equal(("dotnet test", "dotnet watch test", false, false), Cmd(Tree("t", "T.csproj=<Project><IsTestProject>true</IsTestProject></Project>")));
        // A library at the root decides alone, even with a runnable project below it.
        Assert.Equal((null, null, false, false), Cmd(Tree("lib", "L.csproj=<Project Sdk=\"Microsoft.NET.Sdk\"/>", "src/App/" + Exe)));
        // Under a solution, the Sdk.Web project is picked over the console Exe. Its relative path
        // is quoted, and Path.Combine keeps the separator right for the OS.
        var proj = Path.Combine("src", "Api", "Api.csproj");
        Assert.Equal(($"dotnet run --project \"{proj}\" -c Release", $"dotnet watch run --project \"{proj}\"", false, false),
            Cmd(Tree("sln", "S.sln", "src/Cli/" + Exe, "src/Api/Api.csproj=<Project Sdk=\"Microsoft.NET.Sdk.Web\"/>")));
    }

    [Fact]
    public void Scanner_Commands_Overrides()
    {
        var dir = Tree("a", Exe);
        var cfg = new Config();
        // The key is stored upper-cased and still matches, so override lookup ignores case. The
        // null half falls back to the detected command, and only the set half raises its flag.
        cfg.Overrides[dir.ToUpperInvariant()] = new Override("custom run", null!);
        Assert.Equal(("custom run", "dotnet watch run", true, false), Cmd(dir, cfg));
        // An override applies even to a folder without any stack.
        cfg.Overrides[Tmp] = new Override(null!, "dbg");
        // Tmp has no stack and no detected command, yet the debug override still applies.
        Assert.Equal((null, "dbg", false, true), Scanner.Commands(Tmp, [], cfg));
    }

    [Fact]
    public void Scanner_Scan_Tree()
    {
        // bin, node_modules and dot-folders are skipped wholesale, and "plain" holds no project
        // below it.
        var root = Tree("root", "z/package.json={}", "m/package.json={}", "a/inner/package.json={}", "plain/sub/readme.md",
            "bin/x/package.json={}", "node_modules/y/package.json={}", ".hidden/package.json={}",
            "d/1/2/3/4/5/package.json={}", "d/1/2/3/4/5/6/package.json={}");
        var cfg = new Config();
        var node = Scanner.Scan(root, 0, cfg)!;
        // Project folders come first, then folders that only contain projects, each group by name:
        // m, z, then a, d.
        Assert.Equal(["m", "z", "a", "d"], node.Children.Select(c => c.Name));
        // Depth 6 (d/1/2/3/4/5) is inspected; its subfolder "6" is not.
        var deep = node.Children[3];
        for (var i = 0; i < 5; i++) deep = Assert.Single(deep.Children);
        Assert.True(deep.IsProject);
        Assert.Empty(deep.Children);
        // A non-root folder with no project below it scans to null.
        Assert.Null(Scanner.Scan(Path.Combine(root, "plain"), 0, cfg));
        // With isRoot the node is returned even when every child is skipped.
        var empty = Scanner.Scan(Tree("empty", "bin/x/package.json={}"), 0, cfg, isRoot: true);
        Assert.NotNull(empty);
        Assert.Empty(empty.Children);
    }

    [Fact]
    public void Scanner_Item_HasChildren()
    {
        // Only subfolders the scan would visit count. bin, .git and node_modules do not, and
        // neither do files.
        Assert.True(Scanner.Item(new DirectoryInfo(Tree("a", "sub/")), new Config()).HasChildren);
        Assert.False(Scanner.Item(new DirectoryInfo(Tree("b", "bin/", ".git/", "node_modules/", "f.txt")), new Config()).HasChildren);
    }

    [Fact]
    public void Scanner_Normalize()
    {
        var p = Path.Combine(Tmp, "x");
        // Surrounding spaces and quotes are stripped, along with a trailing separator. Blank input
        // gives null.
        Assert.Equal(p, Scanner.Normalize("  \"" + p + Path.DirectorySeparatorChar + "\" "));
        Assert.Null(Scanner.Normalize("  "));
    }
}

public class StoreTests : DocaTemp
{
    /// <summary>
    /// The "Doca" subfolder is never created by the round-trip test, so Update has to create it.
    /// </summary>
    string ConfigFile => Path.Combine(Tmp, "Doca", "config.json");

    [Fact]
    public void DocaStore_RoundTrip()
    {
        var store = new Store(ConfigFile);
        var at = new DateTime(2026, 1, 2, 3, 4, 5);
        store.Update(c => { c.Initialized = true; c.Roots.Add("/r"); c.Overrides["/r/a"] = new Override("r", "d"); c.Out["/r/a"] = new Launch("run", at); });
        var c = store.Read();
        Assert.True(c.Initialized);
        Assert.Equal(["/r"], c.Roots);
        // The maps are looked up in another case: Read rebuilds them case-insensitive.
        Assert.Equal(new Override("r", "d"), c.Overrides["/R/A"]);
        Assert.Equal(new Launch("run", at), c.Out["/R/A"]);
        var json = JsonNode.Parse(File.ReadAllText(ConfigFile))!.AsObject();
        // The JSON keys are camelCase, in the order the properties are declared.
        Assert.Equal(["initialized", "roots", "overrides", "out"], json.Select(kv => kv.Key));
        Assert.Equal("run", (string?)json["out"]!["/r/a"]!["action"]);
        Assert.NotNull(json["overrides"]!["/r/a"]!["debug"]);
    }

    [Fact]
    public void DocaStore_Corrupt_BacksUpAndReadsEmpty()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        File.WriteAllText(ConfigFile, "{bad");
        var c = new Store(ConfigFile).Read();
        Assert.False(c.Initialized);
        Assert.Empty(c.Roots);
        // An unreadable file is copied aside unchanged, and Read returns an empty config instead
        // of throwing.
        Assert.Equal("{bad", File.ReadAllText(ConfigFile + ".corrompido"));
    }

    [Fact]
    public void DocaStore_JsonNulls_EmptyCollections()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        // Explicit JSON nulls are read as empty collections, so callers never see null.
        File.WriteAllText(ConfigFile, "{\"roots\":null,\"overrides\":null,\"out\":null}");
        var c = new Store(ConfigFile).Read();
        Assert.Empty(c.Roots);
        Assert.Empty(c.Overrides);
        Assert.Empty(c.Out);
    }

    [Fact]
    public void DocaStore_IsInsideRoot()
    {
        var store = new Store(ConfigFile);
        var root = Path.Combine(Tmp, "Src");
        store.Update(c => c.Roots.Add(root));
        Assert.True(store.IsInsideRoot(root));
        Assert.True(store.IsInsideRoot(Path.Combine(root, "App")));
        // The root is matched without regard to case.
        Assert.True(store.IsInsideRoot(Path.Combine(Tmp, "SRC", "App")));
        // A sibling sharing the prefix ("Src2") is not inside, so matching goes by whole path
        // segments.
        Assert.False(store.IsInsideRoot(root + "2"));
    }
}

public class ActionsTests : DocaTemp
{
    [Fact]
    public void Actions_Messages()
    {
        var store = new Store(Path.Combine(Tmp, "config.json"));
        // A missing folder is reported before the action is even looked at.
        Assert.Equal("Essa pasta não existe mais.", Actions.Launch(store, Path.Combine(Tmp, "gone"), "claude"));
        var dir = Tree("Plain", "readme.md");
        Assert.Equal("Plain não tem comando de rodar. Defina um em Comandos.", Actions.Launch(store, dir, "run"));
        Assert.Equal("Ação desconhecida.", Actions.Launch(store, dir, "open"));
        // A refused launch records nothing in Out.
        Assert.Empty(store.Read().Out);
    }
}
