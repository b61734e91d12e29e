// Stand-in for the Claudash server and the Balsa daemon, which are not in this repository. Serves Farol's
// `Claudash` client on http://localhost:7333 (every route it calls), building sessions from what Claude
// Code's status line and hooks post with curl. Balsa name and peers are kept in a small JSON file; pull copies
// nothing, it only answers the folder to continue in.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClaudashStandIn;

public sealed class Server : IDisposable
{
    /// <summary>A working session silent this long is shown as stale (longer than a long tool call).</summary>
    const long StaleMs = 10 * 60_000;
    const long CodeMs = 10 * 60_000;

    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    readonly int _port;
    readonly string _dataFile;
    readonly HttpListener _listener = new();
    readonly object _lock = new();

    // Sessions in creation order, as the wire shows them.
    readonly List<JsonObject> _sessions = [];
    double _today;
    DateTime _day;
    Config _config;
    readonly Dictionary<string, long> _codes = [];                 // pairing token → expiry (ms)
    readonly Dictionary<string, JsonArray> _copies = [];          // peer → the last list it gave

    public sealed class Config
    {
        public string Name { get; set; } = Environment.MachineName;
        public List<Peer> Peers { get; set; } = [];
    }

    public sealed class Peer
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public double? LastCopy { get; set; }
    }

    public Server(int port = 7333, string? dataFile = null)
    {
        _port = port;
        _dataFile = dataFile ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claudash", "stand-in.json");
        try { _config = JsonSerializer.Deserialize<Config>(File.ReadAllText(_dataFile), Json) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { _config = new(); }
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose() => _listener.Close();

    // ---------- routing ----------

    sealed record Reply(int Code, string? Body = null, string Type = "application/json");

    static Reply Ok(object body) => new(200, JsonSerializer.Serialize(body, Json));
    static Reply Error(int code, string message) => new(code, new JsonObject { ["erro"] = message }.ToJsonString());

    async Task Handle(HttpListenerContext ctx)
    {
        var rq = ctx.Request;
        Reply reply;
        try
        {
            var body = rq.HasEntityBody ? await new StreamReader(rq.InputStream, Encoding.UTF8).ReadToEndAsync() : "";
            var seg = rq.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            int? pid = int.TryParse(rq.QueryString["pid"], out var p) ? p : null;
            reply = (rq.HttpMethod, seg) switch
            {
                ("GET", ["sessions"]) => Ok(new JsonObject { ["today"] = Today(), ["sessions"] = Local() }),
                ("DELETE", ["sessions", var id]) => Dismiss(id),
                ("POST", ["sessions", var id, "levada"]) => Levada(id, Body(body)),
                ("POST", ["statusline"]) => StatusLine(Body(body), pid),
                ("POST", ["hook"]) => Hook(Body(body), pid),
                ("GET", ["pcs"]) => Ok(new JsonObject { ["pcs"] = await Pcs() }),
                ("POST", ["balsa", "code"]) => Code(),
                ("POST", ["balsa", "pair"]) => await Pair(Body(body)),
                ("GET", ["balsa", "config"]) => ConfigReply(),
                ("PUT", ["balsa", "name"]) => Rename(Body(body)),
                ("DELETE", ["balsa", "peers", var name]) => Unpair(name),
                ("POST", ["balsa", "peers"]) => Register(Body(body)),
                ("POST", ["balsa", "pull"]) => await Pull(Body(body)),
                _ => Error(404, "não existe " + rq.HttpMethod + " " + rq.Url.AbsolutePath),
            };
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { reply = Error(400, "JSON inválido"); }
        try
        {
            ctx.Response.StatusCode = reply.Code;
            if (reply.Body is not null)
            {
                var bytes = Encoding.UTF8.GetBytes(reply.Body);
                ctx.Response.ContentType = reply.Type + "; charset=utf-8";
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            ctx.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    static JsonObject Body(string text) => JsonNode.Parse(text) as JsonObject ?? throw new JsonException();

    static string? Str(JsonNode? n, params string[] path)
    {
        foreach (var k in path) n = (n as JsonObject)?[k];
        return n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    static double? Num(JsonNode? n, params string[] path)
    {
        foreach (var k in path) n = (n as JsonObject)?[k];
        // Any number, whatever type it was stored as (a pid is an int, a time a long).
        return n is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture) : null;
    }

    // ---------- sessions ----------

    double Today()
    {
        lock (_lock) { NewDay(); return _today; }
    }

    // Today's total restarts at local midnight.
    void NewDay()
    {
        var day = DateTimeOffset.FromUnixTimeMilliseconds(Now()).LocalDateTime.Date;
        if (day != _day) { _day = day; _today = 0; }
    }

    /// <summary>This PC's sessions, with the rules applied: a gone CLI is ended, a silent working one stale.</summary>
    JsonArray Local()
    {
        lock (_lock)
        {
            var now = Now();
            foreach (var s in _sessions)
            {
                if (Num(s, "pid") is { } pid && !Alive((int)pid)) SetStatus(s, "ended", now);
                else if (Str(s, "status") == "working" && now - (Num(s, "last_signal_ts") ?? now) >= StaleMs) SetStatus(s, "stale", now);
            }
            return new JsonArray(_sessions.Select(s => s.DeepClone()).ToArray());
        }
    }

    static bool Alive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return true; }
        catch (ArgumentException) { return false; }                     // no process with that id
    }

    static void SetStatus(JsonObject s, string status, long now)
    {
        if (Str(s, "status") == status) return;
        s["status"] = status;
        s["status_ts"] = now;
    }

    // The record of a session id, made (idle) when new. Called under the lock.
    JsonObject Record(string id, long now, out bool created)
    {
        created = false;
        var s = _sessions.FirstOrDefault(x => Str(x, "session_id") == id);
        if (s is not null) return s;
        created = true;
        s = new JsonObject { ["session_id"] = id, ["status"] = "idle", ["status_ts"] = now };
        _sessions.Add(s);
        return s;
    }

    // Every post from the CLI: a signal now, the pid, the pull mark gone.
    void Signal(JsonObject s, int? pid, long now)
    {
        s["last_signal_ts"] = now;
        s["atualizada"] = now;
        s.Remove("levada");
        if (pid is { } p) s["pid"] = Cli(p);
    }

    void Folder(JsonObject s, string? cwd)
    {
        if (cwd is null) return;
        s["cwd"] = cwd;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        s["cwd_short"] = home.Length > 0 && cwd.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? "~" + cwd[home.Length..] : cwd;
    }

    Reply StatusLine(JsonObject j, int? pid)
    {
        if (Str(j, "session_id") is not { } id) return Error(400, "session_id ausente");
        lock (_lock)
        {
            var now = Now();
            var s = Record(id, now, out _);
            var cwd = Str(j, "cwd") ?? Str(j, "workspace", "current_dir");
            Folder(s, cwd);
            if ((Str(j, "workspace", "project_dir") ?? cwd) is { } project)
                s["project"] = project.Split('/', '\\').LastOrDefault(x => x.Length > 0) ?? project;
            if (Str(j, "model", "display_name") is { } model) s["model"] = model;
            if (Str(j, "version") is { } version) s["version"] = version;

            var cost = s["cost"] as JsonObject ?? new JsonObject();
            if (Num(j, "cost", "total_cost_usd") is { } usd)
            {
                NewDay();
                _today += Math.Max(0, usd - (Num(cost, "usd") ?? 0));
                cost["usd"] = usd;
            }
            if (Num(j, "cost", "total_duration_ms") is { } ms) cost["duration_ms"] = ms;
            if (cost.Count > 0) s["cost"] = cost;

            var size = Num(j, "context_window", "context_window_size");
            var pct = Num(j, "context_window", "used_percentage");
            var use = j["context_window"]?["current_usage"];
            double? used = use is JsonObject
                ? (Num(use, "input_tokens") ?? 0) + (Num(use, "cache_creation_input_tokens") ?? 0) + (Num(use, "cache_read_input_tokens") ?? 0)
                : null;
            pct ??= used is { } u && size is > 0 ? u / size * 100 : null;
            used ??= size is { } sz && pct is { } pc ? sz * pc / 100 : null;
            if (size is not null || pct is not null || used is not null)
                s["context"] = new JsonObject { ["used_tokens"] = used, ["size"] = size, ["used_pct"] = pct };

            foreach (var (from, to) in new[] { ("five_hour", "quota_5h"), ("seven_day", "quota_7d") })
                if (j["rate_limits"]?[from] is JsonObject q)
                    s[to] = new JsonObject { ["used_pct"] = Num(q, "used_percentage"), ["resets_at"] = Num(q, "resets_at") * 1000 };

            s["metrics_ts"] = now;
            Signal(s, pid, now);

            var line = new List<string>();
            if (Str(s, "model") is { } m) line.Add(m);
            if (Num(s, "context", "used_pct") is { } p) line.Add("contexto " + Math.Round(p).ToString(CultureInfo.InvariantCulture) + "%");
            if (Num(s, "cost", "usd") is { } c) line.Add("US$ " + c.ToString("N2", new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." }));
            return new Reply(200, string.Join(" · ", line) + "\n", "text/plain");
        }
    }

    Reply Hook(JsonObject j, int? pid)
    {
        if (Str(j, "session_id") is not { } id) return Error(400, "session_id ausente");
        lock (_lock)
        {
            var now = Now();
            var s = Record(id, now, out var created);
            Folder(s, Str(j, "cwd"));
            Signal(s, pid, now);
            switch (Str(j, "hook_event_name"))
            {
                case "SessionStart":
                    if (created || Str(s, "status") == "ended") SetStatus(s, "idle", now);
                    break;
                case "UserPromptSubmit":
                    SetStatus(s, "working", now);
                    s["task"] = Str(j, "prompt");
                    s.Remove("aviso"); s.Remove("ferramenta"); s.Remove("resposta");
                    break;
                case "PreToolUse":
                    SetStatus(s, "working", now);
                    var input = new[] { "command", "file_path", "pattern", "url", "description" }
                        .Select(k => Str(j, "tool_input", k)).FirstOrDefault(x => x is not null);
                    s["ferramenta"] = Cut(Str(j, "tool_name") + (input is null ? "" : ": " + input), 120);
                    break;
                case "PostToolUse":
                    SetStatus(s, "working", now);
                    s.Remove("ferramenta");
                    break;
                case "Notification" when Str(j, "notification_type") != "idle_prompt":
                    SetStatus(s, "waiting", now);
                    s["aviso"] = Str(j, "message");
                    break;
                case "Stop":
                    SetStatus(s, "done", now);
                    s.Remove("ferramenta"); s.Remove("aviso");
                    if (Str(j, "last_assistant_message") is { } answer) s["resposta"] = Cut(answer, 300);
                    break;
                case "SessionEnd":
                    SetStatus(s, "ended", now);
                    break;
            }
        }
        // Empty on purpose: the CLI reads a hook's output.
        return new Reply(204);
    }

    static string Cut(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    Reply Dismiss(string id)
    {
        lock (_lock) return _sessions.RemoveAll(s => Str(s, "session_id") == id) > 0 ? new Reply(204) : Error(404, "sessão desconhecida");
    }

    Reply Levada(string id, JsonObject j)
    {
        lock (_lock)
        {
            if (_sessions.FirstOrDefault(s => Str(s, "session_id") == id) is not { } s) return Error(404, "sessão desconhecida");
            s["levada"] = new JsonObject { ["para"] = Str(j, "para") };
            s["atualizada"] = Now();
            return new Reply(204);
        }
    }

    // ---------- the PC's own pid walk ----------

    /// <summary>On Windows, the CLI above the hook's shell: the first node or claude* process up the chain.</summary>
    static int Cli(int pid)
    {
        if (!OperatingSystem.IsWindows()) return pid;
        var parents = Parents();
        for (int i = 0, p = pid; i < 8 && p != 0; i++)
        {
            try
            {
                using var proc = Process.GetProcessById(p);
                if (proc.ProcessName == "node" || proc.ProcessName.StartsWith("claude")) return p;
            }
            catch (ArgumentException) { }
            if (!parents.TryGetValue(p, out p)) break;
        }
        return pid;
    }

    [DllImport("kernel32.dll")] static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll")] static extern bool Process32FirstW(nint snap, ref ProcessEntry entry);
    [DllImport("kernel32.dll")] static extern bool Process32NextW(nint snap, ref ProcessEntry entry);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ProcessEntry
    {
        public int Size, Usage, ProcessId;
        public nint DefaultHeapId;
        public int ModuleId, Threads, ParentProcessId, PriClassBase, Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }

    static Dictionary<int, int> Parents()
    {
        var map = new Dictionary<int, int>();
        var snap = CreateToolhelp32Snapshot(2, 0);                 // TH32CS_SNAPPROCESS
        if (snap == -1) return map;
        try
        {
            var e = new ProcessEntry { Size = Marshal.SizeOf<ProcessEntry>() };
            for (var more = Process32FirstW(snap, ref e); more; more = Process32NextW(snap, ref e))
                map[e.ProcessId] = e.ParentProcessId;
        }
        finally { CloseHandle(snap); }
        return map;
    }

    // ---------- Balsa ----------

    string Address => "localhost:" + _port;

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dataFile))!);
        File.WriteAllText(_dataFile, JsonSerializer.Serialize(_config, Json));
    }

    Reply ConfigReply()
    {
        lock (_lock) return Ok(_config);
    }

    Reply Code()
    {
        lock (_lock)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _codes[token] = Now() + CodeMs;
            var json = JsonSerializer.Serialize(new { name = _config.Name, address = Address, token });
            return Ok(new { code = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_') });
        }
    }

    static JsonObject? Decode(string? code)
    {
        try
        {
            var b = (code ?? "").Trim().Replace('-', '+').Replace('_', '/');
            return JsonNode.Parse(Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='))) as JsonObject;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    void AddPeer(string name, string address)
    {
        _config.Peers.RemoveAll(p => p.Name == name);
        _config.Peers.Add(new Peer { Name = name, Address = address });
        Save();
    }

    async Task<Reply> Pair(JsonObject j)
    {
        if (Decode(Str(j, "code")) is not { } c || Str(c, "name") is not { } name || Str(c, "address") is not { } address
            || Str(c, "token") is not { } token) return Error(400, "código inválido");
        string me;
        lock (_lock)
        {
            if (name == _config.Name) return Error(400, "este código é deste PC");
            AddPeer(name, address);
            me = _config.Name;
        }
        // The other half: the peer adds this PC, if its code is still good.
        bool registered;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var body = new StringContent(JsonSerializer.Serialize(new { name = me, address = Address, token }), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync($"http://{address}/balsa/peers", body, cts.Token);
            registered = resp.StatusCode == HttpStatusCode.NoContent;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { registered = false; }
        return Ok(new { peer = name, registered });
    }

    Reply Register(JsonObject j)
    {
        lock (_lock)
        {
            if (Str(j, "token") is not { } token || !_codes.Remove(token, out var until) || until < Now())
                return Error(403, "código expirado ou desconhecido");
            if (Str(j, "name") is not { } name || Str(j, "address") is not { } address) return Error(400, "JSON inválido");
            AddPeer(name, address);
            return new Reply(204);
        }
    }

    Reply Rename(JsonObject j)
    {
        if (Str(j, "name")?.Trim() is not { Length: > 0 } name) return Error(400, "o nome não pode ficar vazio");
        lock (_lock) { _config.Name = name; Save(); return Ok(_config); }
    }

    Reply Unpair(string name)
    {
        lock (_lock)
        {
            if (_config.Peers.RemoveAll(p => p.Name == name) == 0) return Error(404, name + " não está pareado");
            _copies.Remove(name);
            Save();
            return Ok(_config);
        }
    }

    // A peer's own GET /sessions list, or null when it does not answer in time.
    static async Task<JsonArray?> SessionsOf(string address, double seconds)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            var text = await Http.GetStringAsync($"http://{address}/sessions", cts.Token);
            return JsonNode.Parse(text)?["sessions"] as JsonArray;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException) { return null; }
    }

    async Task<JsonArray> Pcs()
    {
        List<Peer> peers;
        string me;
        lock (_lock) { peers = [.. _config.Peers]; me = _config.Name; }
        var here = new JsonObject { ["name"] = me, ["here"] = true, ["offline"] = false, ["last_copy"] = null, ["sessions"] = Local() };
        var lists = await Task.WhenAll(peers.Select(p => SessionsOf(p.Address, 1.5)));
        var pcs = new JsonArray(here);
        lock (_lock)
        {
            for (var i = 0; i < peers.Count; i++)
            {
                var peer = peers[i];
                if (lists[i] is { } list)
                {
                    peer.LastCopy = Now();
                    _copies[peer.Name] = list;
                }
                pcs.Add(new JsonObject
                {
                    ["name"] = peer.Name, ["here"] = false, ["offline"] = lists[i] is null, ["last_copy"] = peer.LastCopy,
                    ["sessions"] = _copies.TryGetValue(peer.Name, out var kept) ? kept.DeepClone() : new JsonArray(),
                });
            }
            if (lists.Any(l => l is not null)) Save();
        }
        return pcs;
    }

    /// <summary>Pull as a plain stand-in: checks the session and the folder, marks it on the peer, copies nothing.</summary>
    async Task<Reply> Pull(JsonObject j)
    {
        var pc = Str(j, "pc") ?? "";
        var id = Str(j, "id") ?? "";
        Peer? peer;
        string me;
        lock (_lock) { peer = _config.Peers.FirstOrDefault(p => p.Name == pc); me = _config.Name; }
        if (peer is null) return Error(404, pc + " não está pareado");
        if (await SessionsOf(peer.Address, 5) is not { } list) return Error(502, pc + " não respondeu");
        if (list.FirstOrDefault(s => Str(s, "session_id") == id) is not { } session) return Error(404, "a sessão não está em " + pc);
        var folder = j["chat_only"]?.GetValue<bool>() == true
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : Str(session, "cwd") ?? "";
        if (!Directory.Exists(folder)) return Error(409, $"a pasta {folder} não existe neste PC");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var body = new StringContent(new JsonObject { ["para"] = me }.ToJsonString(), Encoding.UTF8, "application/json");
            (await Http.PostAsync($"http://{peer.Address}/sessions/{Uri.EscapeDataString(id)}/levada", body, cts.Token)).Dispose();
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { }
        return Ok(new { folder });
    }

    // ---------- entry ----------

    public static int Main(string[] args)
    {
        var port = 7333;
        string? data = null;
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--port") port = int.Parse(args[++i], CultureInfo.InvariantCulture);
            else if (args[i] == "--data") data = args[++i];
        using var server = new Server(port, data);
        server.Start();
        Console.WriteLine($"Claudash stand-in on http://localhost:{port}/ — Ctrl+C to stop");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
