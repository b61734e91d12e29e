using System.Text.Json;
using System.Text.Json.Nodes;
using Cais;
using Tests.Core;
using Xunit;

namespace Tests.Cais;

/// The engine pipes and Docker's static client and probe caches are process-wide.
[CollectionDefinition("Cais engine", DisableParallelization = true)]
public class CaisEngineCollection { }

[Collection("Cais engine")]
public class DockerTests : IDisposable
{
    /// <summary>
    /// The Linux engine pipe is tried first; the Windows engine pipe is the fallback, as
    /// Docker_Read_FallsBackToDockerEngine shows.
    /// </summary>
    const string Linux = "dockerDesktopLinuxEngine", Windows = "docker_engine";
    /// <summary>
    /// Two live fake web servers give two ports that really answer HTTP, because Read probes each
    /// published port before it lists a site.
    /// </summary>
    readonly FakeWeb _web = new(), _web2 = new();

    public void Dispose() { _web.Dispose(); _web2.Dispose(); }

    /// One entry of containers/json, under a fresh id.
    static Dictionary<string, object?> Box(string name, object? labels, string status, params object[] ports) => new()
    {
        ["Id"] = Guid.NewGuid().ToString("N"), ["Names"] = new[] { "/" + name }, ["State"] = "running",
        ["Status"] = status, ["Labels"] = labels, ["Ports"] = ports,
    };

    static Dictionary<string, string> Compose(string project, string service) => new()
    {
        ["com.docker.compose.project"] = project, ["com.docker.compose.service"] = service,
        ["com.docker.compose.project.working_dir"] = "/src/" + project,
    };

    /// <summary>
    /// By default a port maps to private port 80 over tcp and is published on every IPv4 interface.
    /// </summary>
    static object Port(int pub, int priv = 80, string ip = "0.0.0.0", string type = "tcp") =>
        new { IP = ip, PrivatePort = priv, PublicPort = pub, Type = type };

    /// <summary>
    /// The engine answers every request with 200 and the same list, whatever the path, so one fake
    /// serves every call Read makes.
    /// </summary>
    static FakeEngine Serving(string pipe, params object[] boxes) => new(pipe, _ => (200, JsonSerializer.Serialize(boxes)));

    /// <summary>
    /// The engine is disposed when Read returns, so each test gets its own pipe and does not rely
    /// on state from earlier tests.
    /// </summary>
    static async Task<Snapshot> Read(Config cfg, params object[] boxes)
    {
        using var engine = Serving(Linux, boxes);
        return (await Docker.Read(cfg))!;
    }

    [Fact]
    public async Task Docker_Read_ListsWebSites()
    {
        // The 5432 port answers HTTP too, so only the NotWeb rule keeps it out.
        var snap = await Read(new Config(), Box("my-app-web-1", Compose("my-app", "web"), "Up 2 minutes (healthy)", Port(_web.Port), Port(_web2.Port, 5432)));
        var site = Assert.Single(snap.Sites);
        Assert.Equal(("my-app/web", "My App", "healthy", "/src/my-app"), (site.Key, site.Name, site.Health, site.WorkingDir));
        Assert.Equal(_web.Port, Assert.Single(site.Webs).Port);
        Assert.Equal($"http://localhost:{_web.Port}/", site.Url());
        Assert.Equal(1, snap.Running);
    }

    [Fact]
    public async Task Docker_Read_AppliesCustom()
    {
        // The custom entry names the higher of the two ports. Read then puts that port first, and
        // the custom path "api" ends up in the Url.
        var high = Math.Max(_web.Port, _web2.Port);
        var cfg = new Config { Sites = { ["my-app/web"] = new Custom("Meu Site", "api", high) } };
        var site = Assert.Single((await Read(cfg, Box("w", Compose("my-app", "web"), "Up", Port(_web.Port), Port(_web2.Port)))).Sites);
        // A custom name replaces Name, but DefaultName keeps the name derived from the compose
        // project.
        Assert.Equal(("Meu Site", "My App"), (site.Name, site.DefaultName));
        Assert.Equal(high, site.Webs[0].Port);
        Assert.Equal($"http://localhost:{high}/api", site.Url());
    }

    [Fact]
    public async Task Docker_Read_NamesServiceWhenProjectHasSeveral()
    {
        // Two services of one project get a "· service" suffix. Containers without compose labels
        // take their own name, title-cased and split at '-', '_' and '.'. The sites come back
        // sorted by name.
        var snap = await Read(new Config(),
            Box("a", Compose("my-app", "web"), "Up", Port(_web.Port)),
            Box("b", Compose("my-app", "api"), "Up", Port(_web.Port)),
            Box("plain-box", null, "Up", Port(_web.Port)),
            Box("other_thing.x", new { }, "Up", Port(_web.Port)));
        Assert.Equal(["My App · api", "My App · web", "Other Thing X", "Plain Box"], snap.Sites.Select(s => s.Name));
        Assert.Equal("plain-box", snap.Sites[3].Key);
    }

    [Fact]
    public async Task Docker_Read_KeepsOnlyWebContainers()
    {
        // "silent" publishes a free port that nobody listens on. "udp" has only a udp port plus a
        // tcp entry with no public port. Running still counts all three running containers.
        var snap = await Read(new Config(),
            Box("silent", null, "Up", Port(Scratch.FreePort())),
            Box("udp", null, "Up", Port(_web.Port, type: "udp"), new { PrivatePort = 80, Type = "tcp" }),
            Box("web", null, "Up", Port(_web2.Port)));
        Assert.Equal("Web", Assert.Single(snap.Sites).Name);
        Assert.Equal(3, snap.Running);
    }

    [Fact]
    public async Task Docker_Read_PrefersIPv4AndMarksNetwork()
    {
        var snap = await Read(new Config(),
            Box("any", null, "Up", Port(_web.Port, ip: "::"), Port(_web.Port, ip: "0.0.0.0")),
            Box("loop", null, "Up", Port(_web2.Port, ip: "127.0.0.1")));
        var any = Assert.Single(snap.Sites[0].Webs);
        Assert.Equal(("localhost", true), (any.Host, any.OnNetwork));
        Assert.Equal(("localhost", false), (snap.Sites[1].Main.Host, snap.Sites[1].Main.OnNetwork));
    }

    [Fact]
    public async Task Docker_Read_HealthFromStatus()
    {
        var snap = await Read(new Config(),
            Box("a", null, "Up 1 minute (unhealthy)", Port(_web.Port)),
            Box("b", null, "Up 3 seconds (health: starting)", Port(_web.Port)),
            Box("c", null, "Up 1 hour", Port(_web.Port)));
        // Health is read from the parentheses in Status: "health: starting" gives "starting", and
        // a status with no parentheses gives null.
        Assert.Equal(["unhealthy", "starting", null], snap.Sites.Select(s => s.Health));
    }

    [Fact]
    public async Task Docker_Read_FallsBackToDockerEngine()
    {
        // Only the Windows pipe is served here, so the Linux pipe fails and Read must move on.
        using var engine = Serving(Windows, Box("web", null, "Up", Port(_web.Port)));
        Assert.Single((await Docker.Read(new Config()))!.Sites);
    }

    [Fact]
    public async Task Docker_Read_Unreachable_NullSites() =>
        Assert.Equal(new Snapshot(null!, 0), await Docker.Read(new Config()));

    [Fact]
    public async Task Docker_Read_ErrorStatus_NullSites()
    {
        // An error status also gives null Sites, which is distinct from an empty list of sites.
        using var engine = new FakeEngine(Linux, _ => (500, "{\"message\":\"boom\"}"));
        Assert.Null((await Docker.Read(new Config()))!.Sites);
    }

    [Fact]
    public async Task Docker_Restart_Succeeds()
    {
        using var engine = new FakeEngine(Linux, _ => (204, ""));
        Assert.True(await Docker.Restart("c1"));
        // t=5 is the Docker API's stop wait in seconds before the container is killed.
        Assert.Equal(["POST /containers/c1/restart?t=5 HTTP/1.1"], engine.Requests);
    }

    [Fact]
    public async Task Docker_Restart_ErrorStatus_FalseNotResent()
    {
        // A 500 from the Linux engine still counts as an answer, so Restart returns false and
        // never tries the Windows pipe.
        using var linux = new FakeEngine(Linux, _ => (500, "{}"));
        using var windows = new FakeEngine(Windows, _ => (204, ""));
        Assert.False(await Docker.Restart("c2"));
        Assert.Single(linux.Requests);
        Assert.Empty(windows.Requests);
    }

    [Fact]
    public async Task Docker_Restart_NoEngine_False() => Assert.False(await Docker.Restart("c3"));

    [Fact]
    public async Task Docker_Restart_SlowStop_TrueOnce()
    {
        // A 6-second reply outlasts the 5-second stop wait. Restart still reports true, and the
        // request reaches exactly one pipe once.
        using var linux = new FakeEngine(Linux, _ => (204, "")) { Delay = TimeSpan.FromSeconds(6) };
        using var windows = new FakeEngine(Windows, _ => (204, ""));
        Assert.True(await Docker.Restart("c4"));
        Assert.Equal(1, linux.Requests.Count + windows.Requests.Count);
    }
}

public class CaisStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temporary folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("cais").FullName;
    /// <summary>
    /// The Cais subfolder does not exist yet, so the first Update has to create it.
    /// </summary>
    string ConfigFile => Path.Combine(_dir, "Cais", "config.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void CaisStore_RoundTrip()
    {
        var store = new Store(ConfigFile);
        store.Update(c => { c.Initialized = true; c.Sites["k"] = new Custom("N", null!, 8080); });
        var json = JsonNode.Parse(File.ReadAllText(ConfigFile))!;
        Assert.True((bool)json["initialized"]!);
        // Keys are written in camel case in the order name, path, port, and a null path is still
        // written as a key.
        Assert.Equal(["name", "path", "port"], json["sites"]!["k"]!.AsObject().Select(kv => kv.Key));
        var c = store.Read();
        Assert.True(c.Initialized);
        Assert.Equal(new Custom("N", null!, 8080), c.Sites["k"]);
        // Update created the missing folder and left no .tmp behind.
        Assert.Equal(["config.json"], Directory.GetFiles(Path.GetDirectoryName(ConfigFile)!).Select(Path.GetFileName));
    }

    [Fact]
    public void CaisStore_MissingOrCorrupt_Empty()
    {
        // A null text means there is no file at all. The second pass writes broken JSON. Both read
        // as an empty, uninitialized config.
        foreach (var text in new string?[] { null, "{not json" })
        {
            if (text != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!); File.WriteAllText(ConfigFile, text); }
            var c = new Store(ConfigFile).Read();
            Assert.False(c.Initialized);
            Assert.Empty(c.Sites);
        }
    }
}
