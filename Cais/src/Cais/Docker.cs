using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cais;

static class Docker
{
    // One running container that publishes a port.
    //
    // `Project` is docker-compose's grouping label. Containers without it
    // fall back to their container name.
    private record Container(string Id, string Name, string? Project, string? Service,
                     string? WorkingDir, string State, string Status, string? Health,
                     List<Published> Ports);

    private record Published(int Public, int Private, string Ip);

    // Docker Desktop's Linux engine first, then the Windows engine. One
    // client per pipe.
    static readonly string[] Pipes = ["dockerDesktopLinuxEngine", "docker_engine"];

    static readonly ConcurrentDictionary<string, HttpClient> Clients = new();

    static HttpClient Client(string pipe) => Clients.GetOrAdd(pipe, p =>
    {
        var handler = new SocketsHttpHandler();
        // Connections go over the named pipe instead of TCP.
        handler.ConnectCallback = async (_, ct) =>
        {
            var s = new NamedPipeClientStream(".", p, PipeDirection.InOut, PipeOptions.Asynchronous);
            // The pipe stream is disposed when the connect fails or times out after 1.5 seconds,
            // so only connected streams reach the handler.
            try { await s.ConnectAsync(1500, ct); }
            catch { await s.DisposeAsync(); throw; }
            return s;
        };
        return new HttpClient(handler)
        {
            BaseAddress = new Uri("http://docker/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
    });

    // A pipe that fails moves on to the next one; null when none answers.
    static async Task<string?> Get(string path)
    {
        foreach (var pipe in Pipes)
        {
            // Exceptions outside these types, such as an error status, propagate to the caller.
            try { using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)); return await Client(pipe).GetStringAsync(path, cts.Token); }
            catch (Exception e) when (e is HttpRequestException or IOException or TimeoutException or OperationCanceledException) { }
        }
        return null;
    }

    public static async Task<bool> Restart(string id)
    {
        foreach (var pipe in Pipes)
        {
            try
            {
                // `t=5` gives the container five seconds to stop before it is killed.
                // The 30 seconds cover the stop wait, the kill and the start.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var r = await Client(pipe).PostAsync($"containers/{id}/restart?t=5", null, cts.Token);
                // A pipe that answers with an error status ends the loop with false; only a failed
                // connection moves on to the next pipe.
                return r.IsSuccessStatusCode;
            }
            // A timeout ends the loop too: the engine may still be restarting the container.
            catch (OperationCanceledException) { return false; }
            catch (Exception e) when (e is HttpRequestException or IOException) { }
        }
        return false;
    }

    // Probe verdicts per container id and public port. A found scheme is kept;
    // a port that answered neither is probed again after RetryAfter.
    static readonly ConcurrentDictionary<(string, int), (string? Scheme, DateTime At)> Probed = new();
    static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(20);
    // Well-known ports of ssh, databases and brokers are never probed.
    static readonly HashSet<int> NotWeb = [22, 3306, 5432, 27017, 6379, 11211, 9042, 5672, 9092, 2181, 1433, 1521];

    // `running` is the number of containers docker listed, stamped on the
    // snapshot next to the sites that answer on the web.
    public static async Task<Snapshot?> Read(Config cfg)
    {
        // null = docker itself could not be reached, distinct from an empty list.
        var json = await Get("containers/json");
        // A snapshot with null sites and a count of 0 marks an unreachable engine.
        if (json is null) return new(null, 0);

        using var doc = JsonDocument.Parse(json);
        var cs = doc.RootElement.EnumerateArray().Select(Parse).ToList();

        // Every container's ports are probed at once.
        var pending = cs.SelectMany(c => c.Ports.Select(p => (c.Id, p))).ToList();
        var schemes = await Task.WhenAll(pending.Select(x => Scheme(x.Id, x.p)));

        // Zip pairs each port with its probe result by position, which holds because Task.WhenAll
        // returns results in the order of `pending`.
        var webs = pending.Zip(schemes).Where(z => z.Second is not null)
            .GroupBy(z => z.First.Id, z => z)
            .ToDictionary(g => g.Key, g => g.Select(z => new Web(
                z.First.p.Public, z.First.p.Private, z.Second!,
                // Wildcard and loopback bindings are shown as localhost.
                IsAny(z.First.p.Ip) || z.First.p.Ip == "127.0.0.1" ? "localhost" : z.First.p.Ip,
                IsAny(z.First.p.Ip))).ToList());

        // Verdicts of containers that are gone are dropped.
        foreach (var k in Probed.Keys.Where(k => cs.All(c => c.Id != k.Item1))) Probed.TryRemove(k, out _);

        // Containers with no answering port are left out, while the count on the snapshot still
        // covers every listed container.
        var up = cs.Where(c => webs.ContainsKey(c.Id)).ToList();
        return new(up.Select(c =>
        {
            // Compose containers are keyed "project/service", so a project without a service label
            // gives "project/"; other containers use their name.
            var key = c.Project is not null ? $"{c.Project}/{c.Service}" : c.Name;
            cfg.Sites.TryGetValue(key, out var o);
            // Ports in ascending order, a configured port moved to the front.
            var siteWebs = webs[c.Id].OrderBy(w => w.Port).ToList();
            if (o?.Port is { } want)
            {
                var i = siteWebs.FindIndex(w => w.Port == want);
                // An index of 0 is already at the front and -1 means the configured port does not
                // answer, so both leave the order as it is.
                if (i > 0) { var w = siteWebs[i]; siteWebs.RemoveAt(i); siteWebs.Insert(0, w); }
            }
            // A compose service is named after its project, with the service
            // added when the project has several; a configured name wins.
            var siblings = up.Count(other => other.Project is not null && other.Project == c.Project);
            // For example, project "my-app" with two web services gives "My App · web"; only the
            // project name is prettified.
            var defaultName = c.Project is null ? Pretty(c.Name) : siblings > 1 ? $"{Pretty(c.Project)} · {c.Service}" : Pretty(c.Project);
            var named = string.IsNullOrWhiteSpace(o?.Name) ? defaultName : o!.Name!.Trim();
            return new Site(key, c.Id, named, defaultName, c.Name, c.Project, c.WorkingDir, c.State, c.Status, c.Health, o?.Path, siteWebs);
        }).OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList(), cs.Count);
    }

    // One entry of `containers/json`. Only published TCP ports count; a port
    // published on both IPv4 and IPv6 is kept once, preferring IPv4.
    static Container Parse(JsonElement c)
    {
        var status = c.GetProperty("Status").GetString() ?? "";
        // Health is only found in the Status text, so a container without a health check gets
        // null.
        var health = status.Contains("(healthy)") ? "healthy"
            : status.Contains("(unhealthy)") ? "unhealthy"
            : status.Contains("(health: starting)") ? "starting" : null;
        // The IPv4 entry wins each group because false sorts before true, so an address without
        // ':' comes first.
        var ports = c.GetProperty("Ports").EnumerateArray()
            .Where(p => p.TryGetProperty("PublicPort", out _) && p.GetProperty("Type").GetString() == "tcp")
            .Select(p => new Published(
                p.GetProperty("PublicPort").GetInt32(),
                p.GetProperty("PrivatePort").GetInt32(),
                p.TryGetProperty("IP", out var ip) ? ip.GetString() ?? "" : ""))
            .GroupBy(p => p.Public)
            .Select(g => g.OrderBy(p => p.Ip.Contains(':')).First())
            .ToList();
        var id = c.GetProperty("Id").GetString()!;
        // The engine prefixes names with '/'.
        var name = c.GetProperty("Names").EnumerateArray().First().GetString()!.TrimStart('/');
        var project = Label("com.docker.compose.project");
        var service = Label("com.docker.compose.service");
        var workingDir = Label("com.docker.compose.project.working_dir");
        return new Container(id, name, project, service, workingDir, c.GetProperty("State").GetString() ?? "", status, health, ports);

        // Labels may be absent or null, and each case yields null.
        string? Label(string k) =>
            c.TryGetProperty("Labels", out var labels) && labels.ValueKind == JsonValueKind.Object && labels.TryGetProperty(k, out var v)
                ? v.GetString() : null;
    }

    static bool IsAny(string ip) => ip is "" or "0.0.0.0" or "::";

    // Plain HTTP is tried first, then TLS; a port answering neither is not a web port.
    static async Task<string?> Scheme(string id, Published p)
    {
        // The check uses the container-side port, since a database published on any host port
        // still listens on its usual port inside.
        if (NotWeb.Contains(p.Private)) return null;
        // A found scheme is reused for as long as the container keeps its id; a port that answered
        // neither is reused only while its verdict is younger than RetryAfter.
        if (Probed.TryGetValue((id, p.Public), out var hit) && (hit.Scheme is not null || DateTime.Now - hit.At < RetryAfter)) return hit.Scheme;
        // Wildcard bindings are reached through localhost.
        var host = IsAny(p.Ip) ? "localhost" : p.Ip;
        var scheme = await ProbeHttp(host, p.Public) ? "http"
            : await ProbeTls(host, p.Public) ? "https" : null;
        Probed[(id, p.Public)] = (scheme, DateTime.Now);
        return scheme;
    }

    // A web server answers a HEAD request with a status line, so "HTTP/" must
    // be the very first bytes of the response.
    static async Task<bool> ProbeHttp(string host, int port)
    {
        try
        {
            using var cts = new CancellationTokenSource(1500);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            var s = tcp.GetStream();
            // HTTP/1.0 lets the server close the connection after its reply.
            await s.WriteAsync(Encoding.ASCII.GetBytes($"HEAD / HTTP/1.0\r\nHost: {host}:{port}\r\n\r\n"), cts.Token);
            // Exactly five bytes.
            var buf = new byte[5];
            var n = 0;
            // A read may return fewer bytes than asked, so reading loops until five bytes arrive
            // or the stream ends with 0.
            for (; n < buf.Length;) { var r = await s.ReadAsync(buf.AsMemory(n), cts.Token); if (r == 0) break; n += r; }
            return n == 5 && Encoding.ASCII.GetString(buf) == "HTTP/";
        }
        catch (Exception e) when (e is SocketException or IOException or OperationCanceledException) { return false; }
    }

    // TLS is told apart by a completed handshake. Only whether the port speaks
    // TLS matters here, so the local container's certificate is not checked.
    static async Task<bool> ProbeTls(string host, int port)
    {
        try
        {
            using var cts = new CancellationTokenSource(1500);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            var ssl = new SslStream(tcp.GetStream());
            // The validation callback accepts any certificate, so self-signed ones still count as
            // TLS.
            try { await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host, RemoteCertificateValidationCallback = (_, _, _, _) => true }, cts.Token); return true; }
            finally { await ssl.DisposeAsync(); }
        }
        catch (Exception e) when (e is SocketException or IOException or OperationCanceledException or AuthenticationException) { return false; }
    }

    // Splits on '-', '_' and '.' and capitalizes each word.
    static string Pretty(string name) => string.Join(' ',
        name.Split(['-', '_', '.'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
}
