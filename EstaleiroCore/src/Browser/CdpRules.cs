using System.Text.Json;
using System.Text.Json.Nodes;

namespace Estaleiro.Core.Browser;

public static class CdpRules
{
    /// O comando, se é para nós; null se não é um pedido que leve id e method.
    public static CdpCommand? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // An id that is absent, fractional or outside the range of a 64-bit integer makes the
            // message something other than a request, so it is never handled here.
            if (!root.TryGetProperty("id", out var i) || !i.TryGetInt64(out var id)) return null;
            if (!root.TryGetProperty("method", out var m) || m.ValueKind != JsonValueKind.String) return null;
            var sessionId = root.TryGetProperty("sessionId", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString()
                : null;
            // An empty sessionId is treated as no session, so the command is routed as
            // browser-level. Params are cloned because the document is disposed on return; absent
            // params give a default element.
            return new CdpCommand(id, m.GetString()!, string.IsNullOrEmpty(sessionId) ? null : sessionId,
                root.TryGetProperty("params", out var p) ? p.Clone() : default);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// O que se dirige a um separador (sessionId) escoa. createTarget sem contexto, ou no
    /// contexto por omissão, é desviado; num outro contexto escoa. closeTarget com targetId
    /// fecha o separador. Browser.close nunca chega ao navegador. Tudo o resto escoa.
    public static CdpAction Decide(CdpCommand c, string defaultContextId)
    {
        // Any command carrying a session goes to its tab unchanged, even createTarget or
        // Browser.close.
        if (c.SessionId != null) return CdpAction.Forward;
        switch (c.Method)
        {
            case "Target.createTarget":
                var ctx = c.Text("browserContextId");
                // Only a context other than the default is passed through; a missing or default
                // context is taken over by the gateway.
                if (ctx != null && ctx != defaultContextId) return CdpAction.Forward;
                return CdpAction.CreatePage;
            case "Target.closeTarget":
                // Without a targetId there is nothing to close here, so the command falls through
                // and is forwarded.
                if (c.Text("targetId") != null) return CdpAction.ClosePage;
                break;
            case "Browser.close":
                return CdpAction.IgnoreClose;
        }
        return CdpAction.Forward;
    }

    public static string Result(long id, string? sessionId, JsonObject result)
    {
        var o = new JsonObject { ["id"] = id, ["result"] = result };
        if (sessionId != null) o["sessionId"] = sessionId;
        return o.ToJsonString();
    }

    public static string Error(long id, string? sessionId, string message)
    {
        // Code -32000 is the generic server error of JSON-RPC, the form the protocol's own errors
        // take.
        var o = new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = -32000, ["message"] = message } };
        if (sessionId != null) o["sessionId"] = sessionId;
        return o.ToJsonString();
    }

    /// O evento que anuncia a aba aberta por nós: sem id nem sessionId; sem contexto quando null.
    public static string TargetCreated(string targetId, string url, string? browserContextId)
    {
        var info = new JsonObject
        {
            ["targetId"] = targetId, ["type"] = "page", ["title"] = "", ["url"] = url,
            ["attached"] = false, ["canAccessOpener"] = false,
        };
        if (browserContextId != null) info["browserContextId"] = browserContextId;
        return new JsonObject
        {
            ["method"] = "Target.targetCreated", ["params"] = new JsonObject { ["targetInfo"] = info },
        }.ToJsonString();
    }

    /// A descoberta aponta ao upstream local — endereços que o cliente não alcança; passam a
    /// apontar ao proxy.
    public static string PointAtProxy(string json, int upstreamPort, string proxyHost) =>
        json.Replace($"127.0.0.1:{upstreamPort}", proxyHost, StringComparison.Ordinal)
            .Replace($"localhost:{upstreamPort}", proxyHost, StringComparison.Ordinal);

    /// A lista de alvos da descoberta, sem o alvo oculto.
    public static string WithoutTarget(string listJson, string? hiddenTargetId)
    {
        // With no hidden target, the discovery text is returned byte for byte, without
        // reformatting.
        if (hiddenTargetId == null) return listJson;
        // Text that is not a JSON array is passed through untouched; text that is not valid JSON
        // throws from here.
        if (JsonNode.Parse(listJson) is not JsonArray list) return listJson;
        foreach (var item in list.Where(i => HiddenTargetFilter.Str(i?["id"]) == hiddenTargetId).ToList())
            list.Remove(item);
        // Once a target is hidden the list is always re-serialized indented, even when nothing was
        // removed.
        return list.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
