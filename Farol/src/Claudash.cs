using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Farol;

/// <summary>
/// The Claudash server and the Balsa daemon on http://localhost:7333: the sessions of this
/// PC and of the paired ones, pairing, naming and pulling; plus the texts the panels show for
/// a session. No WPF here: the tests link this file.
/// </summary>
internal static class Claudash
{
    internal sealed record Snapshot(List<Session> Sessions, double Today);
    internal sealed record Pc(string Name, bool Here, bool Offline, double? LastCopy, List<Session> Sessions);
    internal sealed record Peer(string Name, string Address, double? LastCopy);
    internal sealed record BalsaConfig(string Name, List<Peer> Peers);
    internal sealed record Pulled(string Folder);
    internal sealed record Status(string Key, string Tone, string Word);

    /// <summary>No timeout of its own: each call brings its CancellationTokenSource.</summary>
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://localhost:7333/"), Timeout = Timeout.InfiniteTimeSpan };

    static readonly string Root = typeof(Claudash).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "PowerClaudeDir")?.Value ?? "";

    /// <summary>The Claudash project folder in the checkout (its compose file and .env); null when absent.</summary>
    public static string? Dir => Root.Length > 0 && Directory.Exists(Path.Combine(Root, "Claudash")) ? Path.Combine(Root, "Claudash") : null;

    // ---------- sessions ----------

    /// <summary>This PC's sessions and today's cost; null when the server does not answer as expected.</summary>
    public static async Task<Snapshot?> Read()
    {
        var r = await Get("sessions", 2);
        return r is null ? null : new Snapshot(r.List("sessions"), r.Num("today") ?? 0);
    }

    /// <summary>This PC first, then each paired one; null when the server does not answer as expected.</summary>
    public static async Task<List<Pc>?> ReadAll()
    {
        var r = await Get("pcs", 5);
        return r?.List("pcs").Select(p => new Pc(p.Str("name") ?? "", p.Bool("here"), p.Bool("offline"),
            p.Num("last_copy"), p.List("sessions"))).ToList();
    }

    // GET that never throws: any failure, non-2xx or unreadable body is null.
    static async Task<Session?> Get(string path, int seconds)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            using var resp = await Http.GetAsync(path, cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token));
            return doc.RootElement.ValueKind == JsonValueKind.Object ? new Session(doc.RootElement) : null;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException) { return null; }
    }

    /// <summary>Drops a local session from the server's list. Fire and forget.</summary>
    public static void Dismiss(string id) => Task.Run(async () =>
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            (await Http.DeleteAsync("sessions/" + Uri.EscapeDataString(id), cts.Token)).Dispose();
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { }
    });

    // ---------- Balsa ----------

    public static async Task<string> PairingCode() =>
        (await Balsa(HttpMethod.Post, "balsa/code", null, 15)).Str("code") ?? throw Unexpected();

    public static async Task<(string Peer, bool Registered)> Pair(string code)
    {
        var r = await Balsa(HttpMethod.Post, "balsa/pair", new { code }, 15);
        return (r.Str("peer") ?? throw Unexpected(), r.Bool("registered"));
    }

    public static async Task<BalsaConfig> GetConfig() => Config(await Balsa(HttpMethod.Get, "balsa/config", null, 15));

    public static async Task<BalsaConfig> SetName(string name) => Config(await Balsa(HttpMethod.Put, "balsa/name", new { name }, 15));

    public static async Task<BalsaConfig> RemovePeer(string name) =>
        Config(await Balsa(HttpMethod.Delete, "balsa/peers/" + Uri.EscapeDataString(name), null, 15));

    /// <summary>Brings a session of another PC here; the answer is the folder to continue it in.</summary>
    public static async Task<Pulled> Pull(string pc, string id, bool chatOnly) =>
        new((await Balsa(HttpMethod.Post, "balsa/pull", new { pc, id, chat_only = chatOnly }, 300)).Str("folder") ?? throw Unexpected());

    static BalsaConfig Config(Session r) => new(r.Str("name") ?? throw Unexpected(),
        r.List("peers").Select(p => new Peer(p.Str("name") ?? "", p.Str("address") ?? "", p.Num("last_copy"))).ToList());

    static BalsaException Unexpected() => new("Resposta inesperada do Balsa");

    // One call to the daemon; every failure comes out as a BalsaException with a message the panels show.
    static async Task<Session> Balsa(HttpMethod method, string path, object? body, int seconds)
    {
        int code;
        string text;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            using var req = new HttpRequestMessage(method, path);
            if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, cts.Token);
            code = (int)resp.StatusCode;
            text = await resp.Content.ReadAsStringAsync(cts.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { throw new BalsaException("O Balsa não respondeu"); }

        Session? r = null;
        try { using var doc = JsonDocument.Parse(text); r = new Session(doc.RootElement); }
        catch (JsonException) { }
        if (code is < 200 or > 299) throw new BalsaException(r?.Str("erro") ?? $"O Balsa respondeu {code}");
        return r ?? throw Unexpected();
    }

    // ---------- processes ----------

    /// <summary><c>docker compose</c> in the Claudash folder: exit code and output. Never throws.</summary>
    public static async Task<(int Code, string Output)> Compose(params string[] args)
    {
        if (Dir is not { } dir) return (-1, "a pasta do Claudash não foi encontrada");
        var psi = new ProcessStartInfo("docker")
        {
            WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.ArgumentList.Add("compose");
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            var output = new StringBuilder();
            DataReceivedEventHandler take = (_, e) => { if (e.Data is not null) lock (output) output.AppendLine(e.Data); };
            p.OutputDataReceived += take;
            p.ErrorDataReceived += take;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            await p.WaitForExitAsync();
            return (p.ExitCode, output.ToString());
        }
        catch (Win32Exception) { return (-1, "o Docker não foi encontrado"); }
    }

    /// <summary>Brings the server up when it does not answer and the Claudash project is here. Never throws.</summary>
    public static void EnsureServer()
    {
        if (Read().GetAwaiter().GetResult() is not null || Dir is null) return;
        Compose("up", "-d").GetAwaiter().GetResult();
    }

    /// <summary>
    /// Continues a session (or, with no id, opens the history picker) in a Windows Terminal tab
    /// at <paramref name="cwd"/>; without Terminal, in a console window of its own.
    /// </summary>
    public static void Continue(string cwd, string? sessionId, string title)
    {
        var shell = OnPath("pwsh.exe") ? "pwsh" : "powershell";
        var command = sessionId is null ? "claude --resume" : "claude --resume " + sessionId;
        var wt = new ProcessStartInfo("wt") { UseShellExecute = false, CreateNoWindow = true };
        // ';' outside quotes separates wt subcommands: \; escapes it.
        foreach (var a in new[] { "-w", "0", "nt", "-d", cwd, "--title", title, shell, "-NoExit", "-Command", command.Replace(";", "\\;") })
            wt.ArgumentList.Add(a);
        try { Process.Start(wt)?.Dispose(); return; }
        catch (Win32Exception) { }
        try
        {
            var own = new ProcessStartInfo(shell) { UseShellExecute = false, WorkingDirectory = cwd, ArgumentList = { "-NoExit", "-Command", command } };
            Process.Start(own)?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException) { }
    }

    static bool OnPath(string exe) => (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(';').Any(p => p.Length > 0 && File.Exists(Path.Combine(p, exe)));

    // ---------- texts ----------

    /// <summary>pt-BR numbers built here, whatever the machine's culture: "1.234,50".</summary>
    static readonly NumberFormatInfo PtBr = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

    /// <summary>The session's state from its <c>status</c> (the server decides <c>stale</c>).</summary>
    public static Status StateOf(Session s) => s.Str("status") switch
    {
        "working" => new("working", "work", "trabalhando"),
        "waiting" => new("waiting", "wait", "aguardando você"),
        "done" => new("done", "done", "concluiu"),
        "stale" => new("stale", "alert", "sem sinal"),
        "ended" => new("ended", "idle", "encerrada"),
        _ => new("idle", "idle", "ociosa"),
    };

    /// <summary>The card's top line, e.g. "terminou há 3 min".</summary>
    public static string Why(Session s, long now)
    {
        var key = StateOf(s).Key;
        var phrase = key switch
        {
            "working" => "em curso",
            "waiting" => "espera você",
            "done" => "terminou",
            "ended" => "encerrada",
            "stale" => "sem sinal",
            _ => "parada",
        };
        var since = key == "stale"
            ? s.Num("last_signal_ts") ?? s.Num("status_ts") ?? s.Num("atualizada")
            : s.Num("status_ts") ?? s.Num("last_signal_ts") ?? s.Num("atualizada");
        return since is null ? phrase : phrase + " " + Ago(since, now);
    }

    /// <summary>How long ago, in whole units: "agora", "há 5 min", "há 3 h", "há 2 dias"; "—" with no time.</summary>
    public static string Ago(double? ts, long now)
    {
        if (ts is not { } t) return "—";
        var d = now - t;
        if (d < 60_000) return "agora";
        if (d < 3_600_000) return $"há {(long)(d / 60_000)} min";
        if (d < 86_400_000) return $"há {(long)(d / 3_600_000)} h";
        var days = (long)(d / 86_400_000);
        return days == 1 ? "há 1 dia" : $"há {days} dias";
    }

    /// <summary>Time left until <paramref name="ts"/>: "menos de 1 min", "45 min", "2 h 15 min", "3 d 4 h".</summary>
    public static string Until(double ts, long now) => ts - now < 60_000 ? "menos de 1 min" : Span(ts - now);

    /// <summary>A session's wall time: "45 s", "13 min", "1 h 5 min", "1 d 1 h".</summary>
    public static string Dur(double ms) => ms < 60_000 ? $"{(long)(ms / 1000)} s" : Span(ms);

    // A span of a minute or more, in its two largest units (the smaller left out when zero).
    static string Span(double ms)
    {
        var min = (long)(ms / 60_000);
        if (min < 60) return $"{min} min";
        if (min < 1440) return min % 60 == 0 ? $"{min / 60} h" : $"{min / 60} h {min % 60} min";
        var hours = min / 60 % 24;
        return hours == 0 ? $"{min / 1440} d" : $"{min / 1440} d {hours} h";
    }

    public static string Money(double usd) => "US$ " + usd.ToString("N2", PtBr);

    /// <summary>Token counts: "950", "45,2 mil", "1 mi"; "—" when unknown.</summary>
    public static string Tokens(double? n) => n switch
    {
        null => "—",
        < 1_000 => n.Value.ToString("0", PtBr),
        < 1_000_000 => (n.Value / 1_000).ToString("0.#", PtBr) + " mil",
        _ => (n.Value / 1_000_000).ToString("0.#", PtBr) + " mi",
    };

    /// <summary>Model and CLI version, e.g. "Opus 4.1 · v2.0.14"; "" when neither is known.</summary>
    public static string Meta(Session s) => string.Join(" · ",
        new[] { s.Str("model"), s.Str("version") is { } v ? "v" + v : null }.Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>What the session says now: the pending notice, the running tool or the last answer.</summary>
    public static (string Label, string Text)? Remark(Session s) => (s.Str("status"), s.Str("aviso"), s.Str("ferramenta"), s.Str("resposta")) switch
    {
        ("waiting", { } aviso, _, _) => ("Aviso", aviso),
        ("working", _, { } ferramenta, _) => ("Agora", ferramenta),
        ("done", _, _, { } resposta) => ("Resposta", resposta),
        _ => null,
    };
}
