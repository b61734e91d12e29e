using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClaudashStandIn;
using Farol;
using Tests.Core;
using Xunit;

namespace Tests.Farol;

/// <summary>The pure rules of Farol: the texts of a session card and the parts an update touches.</summary>
public class FarolTextTests
{
    /// <summary>
    /// Builds a Session straight from a JSON literal.
    /// </summary>
    internal static Session S(string json)
    {
        // The document is gone before the session is read: Session keeps its own copy.
        using var doc = JsonDocument.Parse(json);
        return new Session(doc.RootElement);
    }

    [Fact]
    public void StateOf_Table()
    {
        string Of(string status)
        {
            // Unknown and missing statuses both fall back to idle.
            var s = Claudash.StateOf(S($"{{\"status\":\"{status}\"}}"));
            return $"{s.Key} {s.Tone} {s.Word}";
        }
        Assert.Equal("working work trabalhando", Of("working"));
        Assert.Equal("waiting wait aguardando você", Of("waiting"));
        Assert.Equal("done done concluiu", Of("done"));
        Assert.Equal("stale alert sem sinal", Of("stale"));
        Assert.Equal("ended idle encerrada", Of("ended"));
        Assert.Equal("idle idle ociosa", Of("idle"));
        Assert.Equal("idle idle ociosa", Of("outro"));
        Assert.Equal("idle", Claudash.StateOf(S("{}")).Key);
    }

    [Fact]
    public void Why_PhraseAndAgo()
    {
        // Times are in milliseconds: 10,000,000 − 9,820,000 = 180,000 ms = 3 min, and 10,000,000 −
        // 2,800,000 = 7,200,000 ms = 2 h.
        const long now = 10_000_000;
        Assert.Equal("terminou há 3 min", Claudash.Why(S("{\"status\":\"done\",\"status_ts\":9820000,\"last_signal_ts\":1}"), now));
        // Stale counts from the last signal, not from when it became stale.
        Assert.Equal("sem sinal há 2 h", Claudash.Why(S("{\"status\":\"stale\",\"status_ts\":9990000,\"last_signal_ts\":2800000}"), now));
        Assert.Equal("em curso agora", Claudash.Why(S("{\"status\":\"working\",\"atualizada\":9990000}"), now));
        Assert.Equal("espera você", Claudash.Why(S("{\"status\":\"waiting\"}"), now));
        Assert.Equal("parada", Claudash.Why(S("{}"), now));
    }

    [Fact]
    public void Ago_Ranges()
    {
        const long now = 1_000_000_000;
        // Null gives "—". A future time and up to 30 s past both read "agora". Larger spans round
        // down: 3 h 59 s shows "há 3 h", and one day is singular.
        Assert.Equal("—", Claudash.Ago(null, now));
        Assert.Equal("agora", Claudash.Ago(now + 5_000, now));
        Assert.Equal("agora", Claudash.Ago(now - 30_000, now));
        Assert.Equal("há 5 min", Claudash.Ago(now - 5 * 60_000, now));
        Assert.Equal("há 3 h", Claudash.Ago(now - 3 * 3_600_000 - 59_000, now));
        Assert.Equal("há 1 dia", Claudash.Ago(now - 86_400_000, now));
        Assert.Equal("há 3 dias", Claudash.Ago(now - 3 * 86_400_000 - 1, now));
    }

    [Fact]
    public void Until_And_Dur_Ranges()
    {
        const long now = 1_000_000_000;
        // A reset already past reads "menos de 1 min". At most two units are shown: 135 min gives
        // "2 h 15 min".
        Assert.Equal("menos de 1 min", Claudash.Until(now - 5_000, now));
        Assert.Equal("menos de 1 min", Claudash.Until(now + 30_000, now));
        Assert.Equal("45 min", Claudash.Until(now + 45 * 60_000, now));
        Assert.Equal("2 h", Claudash.Until(now + 2 * 3_600_000, now));
        Assert.Equal("2 h 15 min", Claudash.Until(now + 135 * 60_000, now));
        Assert.Equal("3 d", Claudash.Until(now + 3 * 86_400_000, now));
        Assert.Equal("3 d 4 h", Claudash.Until(now + 3 * 86_400_000 + 4 * 3_600_000, now));

        // Seconds show only under a minute: 812,000 ms (13 min 32 s) gives "13 min", and
        // 90,000,000 ms (25 h) gives "1 d 1 h".
        Assert.Equal("45 s", Claudash.Dur(45_000));
        Assert.Equal("13 min", Claudash.Dur(812_000));
        Assert.Equal("1 h 5 min", Claudash.Dur(3_900_000));
        Assert.Equal("1 d 1 h", Claudash.Dur(90_000_000));
    }

    [Fact]
    public void Money_And_Tokens_PtBr_WhateverTheCulture()
    {
        // Invariant culture proves the pt-BR format is fixed. CurrentCulture is per thread, so
        // finally restores it for later tests on this thread.
        var was = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("US$ 0,84", Claudash.Money(0.84));
            Assert.Equal("US$ 1.234,50", Claudash.Money(1234.5));
            Assert.Equal("—", Claudash.Tokens(null));
            Assert.Equal("950", Claudash.Tokens(950));
            // One decimal with a comma, none when whole: 200,000 gives "200 mil", not "200,0 mil".
            Assert.Equal("45,2 mil", Claudash.Tokens(45_234));
            Assert.Equal("200 mil", Claudash.Tokens(200_000));
            Assert.Equal("1 mi", Claudash.Tokens(1_000_000));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = was; }
    }

    [Fact]
    public void Meta_And_Remark()
    {
        Assert.Equal("Opus 4.1 · v2.0.14", Claudash.Meta(S("{\"model\":\"Opus 4.1\",\"version\":\"2.0.14\"}")));
        Assert.Equal("v2.0.14", Claudash.Meta(S("{\"version\":\"2.0.14\"}")));
        Assert.Equal("", Claudash.Meta(S("{}")));

        // The field follows the status. "aviso" shows only while waiting, even if "ferramenta" is
        // set, so a working session with only "aviso" gives null.
        Assert.Equal(("Aviso", "posso?"), Claudash.Remark(S("{\"status\":\"waiting\",\"aviso\":\"posso?\",\"ferramenta\":\"x\"}")));
        Assert.Equal(("Agora", "Bash: ls"), Claudash.Remark(S("{\"status\":\"working\",\"ferramenta\":\"Bash: ls\"}")));
        Assert.Equal(("Resposta", "feito"), Claudash.Remark(S("{\"status\":\"done\",\"resposta\":\"feito\"}")));
        Assert.Null(Claudash.Remark(S("{\"status\":\"working\",\"aviso\":\"velho\"}")));
    }

    [Fact]
    public void Parts_PartFolders_And_Shared()
    {
        // Changed paths map to app names. EstaleiroCore counts as Estaleiro, and both Estaleiro
        // paths give one entry.
        Assert.Equal(["Farol"], Updates.Parts(["Farol/src/Bar.xaml.cs"]));
        Assert.Equal(["Cais"], Updates.Parts(["Cais/src/Cais/Docker.cs"]));
        Assert.Equal(["Estaleiro"], Updates.Parts(["Estaleiro/src/App.cs", "EstaleiroCore/src/State/SelfUpdate.cs"]));
        // FarolLook.cs under Doca is shared and touches four apps, in this order.
        Assert.Equal(["Farol", "Cais", "Doca", "Estaleiro"], Updates.Parts(["Doca/src/PowerClaude/FarolLook.cs"]));
        Assert.Equal(["Claudash e Balsa"], Updates.Parts(["Claudash/docker-compose.yml"]));
    }

    [Fact]
    public void Parts_IgnoresOthers_TrimsCr()
    {
        // Paths outside the app folders are ignored, and a trailing '\r' is trimmed.
        Assert.Empty(Updates.Parts(["README.md", "tests/Farol/FarolTests.cs", "stubs/claudash/Program.cs", ""]));
        Assert.Equal(["Farol"], Updates.Parts(["Farol/x.cs\r"]));
    }

    [Fact]
    public async Task Compose_NoClaudashFolder_NonZero()
    {
        // Precondition: no Claudash folder is found here. Compose then returns a non-zero code
        // with a message instead of throwing.
        Assert.Null(Claudash.Dir);
        var (code, output) = await Claudash.Compose("up", "-d");
        Assert.NotEqual(0, code);
        Assert.Equal("a pasta do Claudash não foi encontrada", output);
    }
}

/// <summary>
/// Farol's Claudash client end to end, against the stand-in as this PC and a second one as another
/// PC, each on a free port. One class: these run one at a time.
/// </summary>
public class FarolClaudashTests
{
    /// <summary>
    /// Talks to each server on its own port, apart from the client under test.
    /// </summary>
    static readonly HttpClient Direct = new();
    /// <summary>
    /// The two servers need distinct ports, and Here is passed when Note is taken.
    /// </summary>
    static readonly int Here = Scratch.FreePort(), Note = Scratch.FreePort(Here);

    // The client's address is fixed (localhost:7333); its HttpClient is pointed at the free port
    // before its first request, so a server running on 7333 meanwhile is left alone.
    static FarolClaudashTests() =>
        ((HttpClient)typeof(Claudash).GetField("Http", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
            .BaseAddress = new Uri($"http://localhost:{Here}/");

    static async Task<Server> Start(int port, string name)
    {
        // A new Guid-named state file per server keeps runs from sharing state.
        var s = new Server(port, Path.Combine(Path.GetTempPath(), "farol-" + Guid.NewGuid().ToString("N") + ".json"));
        s.Start();
        // The name is set before the server is handed back, since the tests assert PCs by name.
        await Send(HttpMethod.Put, port, "balsa/name", new { name });
        return s;
    }

    static async Task<JsonNode?> Send(HttpMethod method, int port, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(method, $"http://localhost:{port}/{path}");
        // An empty body is still sent with a JSON content type.
        req.Content = new StringContent(body is null ? "" : JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await Direct.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        // Only bodies starting with '{' are parsed. Empty or plain-text replies give null.
        return text.Length > 0 && text[0] == '{' ? JsonNode.Parse(text) : null;
    }

    // What Claude Code's hook posts with curl.
    static Task Hook(int port, string id, string evt, string cwd, object? prompt = null) =>
        Send(HttpMethod.Post, port, "hook?pid=" + Environment.ProcessId,
            new Dictionary<string, object?> { ["session_id"] = id, ["hook_event_name"] = evt, ["cwd"] = cwd, ["prompt"] = prompt });

    static async Task<string> CodeOf(int port) => (string)(await Send(HttpMethod.Post, port, "balsa/code"))!["code"]!;

    [Fact]
    public async Task Read_BuildsSessionFromHookAndStatusLine()
    {
        using var here = await Start(Here, "DESKTOP-ANA");
        await Hook(Here, "X", "UserPromptSubmit", "/tmp/site", "faz o site");
        await Send(HttpMethod.Post, Here, "statusline?pid=" + Environment.ProcessId, new
        {
            session_id = "X", cwd = "/tmp/site",
            cost = new { total_cost_usd = 0.84 },
            context_window = new { context_window_size = 200_000, used_percentage = 23 },
        });

        var snap = await Claudash.Read();
        var x = Assert.Single(snap!.Sessions);
        Assert.Equal("X", x.Id);
        Assert.Equal("working", Claudash.StateOf(x).Key);
        Assert.Equal("faz o site", x.Str("task"));
        Assert.Equal(23, x.Num("context", "used_pct"));
        Assert.Equal(0.84, x.Num("cost", "usd"));
        Assert.NotNull(x.Num("metrics_ts"));
        Assert.Equal(Environment.ProcessId, x.Num("pid"));
        // Today sums session costs, compared to 6 decimal places.
        Assert.Equal(0.84, snap.Today, 6);
    }

    [Fact]
    public async Task Dismiss_Removes()
    {
        using var here = await Start(Here, "DESKTOP-ANA");
        await Hook(Here, "X", "Stop", "/tmp");
        await Hook(Here, "Y", "Stop", "/tmp");
        Claudash.Dismiss("X");
        // Dismiss is fire-and-forget, so this polls for up to 50 × 40 ms = 2 s until the removal
        // shows.
        for (var i = 0; i < 50 && (await Claudash.Read())!.Sessions.Count > 1; i++) await Task.Delay(40);
        Assert.Equal(["Y"], (await Claudash.Read())!.Sessions.Select(s => s.Id));
    }

    [Fact]
    public async Task ServerDown_ReadsNull_BalsaCallsOnlyBalsaException()
    {
        // No server is started here. Reads give null and Dismiss stays silent, while every Balsa
        // call throws the same BalsaException.
        Assert.Null(await Claudash.Read());
        Assert.Null(await Claudash.ReadAll());
        Claudash.Dismiss("nada");
        foreach (var call in new Func<Task>[]
                 {
                     Claudash.PairingCode, () => Claudash.Pair("x"), Claudash.GetConfig, () => Claudash.SetName("A"),
                     () => Claudash.RemovePeer("A"), () => Claudash.Pull("A", "X", false),
                 })
            Assert.Equal("O Balsa não respondeu", (await Assert.ThrowsAsync<BalsaException>(call)).Message);
    }

    [Fact]
    public async Task ReadAll_HereAndPeer()
    {
        using var here = await Start(Here, "DESKTOP-ANA");
        using var note = await Start(Note, "NOTE");
        await Hook(Note, "Y", "Stop", "/tmp");
        Assert.Equal(("NOTE", true), await Claudash.Pair(await CodeOf(Note)));

        var pcs = (await Claudash.ReadAll())!;
        Assert.Equal(["DESKTOP-ANA", "NOTE"], pcs.Select(p => p.Name));
        Assert.True(pcs[0].Here);
        Assert.False(pcs[1].Offline);
        Assert.Equal("Y", Assert.Single(pcs[1].Sessions).Id);
        // LastCopy is set once the peer has been read.
        Assert.NotNull(pcs[1].LastCopy);
    }

    [Fact]
    public async Task Pair_RegistersOnBothSides()
    {
        using var here = await Start(Here, "DESKTOP-ANA");
        using var note = await Start(Note, "NOTE");
        Assert.Equal(("NOTE", true), await Claudash.Pair(await CodeOf(Note)));
        Assert.Equal("NOTE", Assert.Single((await Claudash.GetConfig()).Peers).Name);
        // Pairing registers this PC on the other side as well.
        Assert.Equal("DESKTOP-ANA", (string?)(await Send(HttpMethod.Get, Note, "balsa/config"))!["peers"]![0]!["name"]);

        // The other way round: this PC's code is good on the other one.
        var back = await Send(HttpMethod.Post, Note, "balsa/pair", new { code = await Claudash.PairingCode() });
        Assert.True((bool)back!["registered"]!);
    }

    [Fact]
    public async Task SetName_And_RemovePeer()
    {
        using var here = await Start(Here, "DESKTOP-ANA");
        using var note = await Start(Note, "NOTE");
        await Claudash.Pair(await CodeOf(Note));

        Assert.Equal("ESCRITORIO", (await Claudash.SetName("ESCRITORIO")).Name);
        Assert.Equal("ESCRITORIO", (await Claudash.GetConfig()).Name);
        // A blank name is refused with the server's own message.
        Assert.Equal("o nome não pode ficar vazio", (await Assert.ThrowsAsync<BalsaException>(() => Claudash.SetName("  "))).Message);

        Assert.Empty((await Claudash.RemovePeer("NOTE")).Peers);
    }

    [Fact]
    public async Task Pull_Folder()
    {
        var dir = Directory.CreateTempSubdirectory("farol-pull").FullName;
        using var here = await Start(Here, "DESKTOP-ANA");
        using var note = await Start(Note, "NOTE");
        await Claudash.Pair(await CodeOf(Note));
        await Hook(Note, "Y", "Stop", dir);
        // Folder is the cwd the hook reported on the other PC.
        Assert.Equal(dir, (await Claudash.Pull("NOTE", "Y", false)).Folder);
        Directory.Delete(dir);
    }
}
