/*
 * Hides one browser target from a CDP client by dropping or editing browser messages. Saw must see
 * each outgoing command before its response arrives, so getTargets replies can be matched.
 * FromBrowser learns the target's session ids from attach events and then silences everything on
 * them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Estaleiro.Core.Browser;

/// <summary>
/// O alvo oculto de um gateway. Das mensagens do navegador, cala as que falam desse alvo ou
/// das suas sessões, e tira-o das respostas a Target.getTargets.
/// </summary>
public sealed class HiddenTargetFilter
{
    public string TargetId { get; }

    public HiddenTargetFilter(string targetId) => TargetId = targetId;

    private readonly ConcurrentDictionary<string, byte> _sessions = new();
    private readonly ConcurrentDictionary<string, byte> _getTargets = new();

    /// <summary>
    /// Ids repeat across sessions, so the key pairs both; a null session with id 5 gives "|5".
    /// </summary>
    private static string Key(string? session, long id) => $"{session}|{id}";

    public void Saw(CdpCommand c)
    {
        if (c.Method == "Target.getTargets") _getTargets[Key(c.SessionId, c.Id)] = 0;
    }

    /// null é calar; uma mensagem intocada volta igual.
    public string? FromBrowser(string json)
    {
        var names = json.Contains(TargetId, StringComparison.Ordinal);
        var attached = !_sessions.IsEmpty && _sessions.Keys.Any(s => json.Contains(s, StringComparison.Ordinal));
        // When the text mentions neither the target nor a hidden session and no getTargets reply
        // is pending, parsing is skipped.
        if (!names && !attached && _getTargets.IsEmpty) return json;

        JsonObject? m;
        try { m = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return json; }
        if (m == null) return json;

        var session = Str(m["sessionId"]);
        if (session != null && _sessions.ContainsKey(session)) return null;

        // a resposta a um pedido diz respeito à ligação que o fez
        if (m["id"] is JsonValue idV && idV.TryGetValue<long>(out var respondeA))
        {
            // Each pending key is removed on its reply, so responses to any other request pass
            // untouched.
            if (!_getTargets.TryRemove(Key(session, respondeA), out _)) return json;
            if (m["result"]?["targetInfos"] is not JsonArray infos) return json;
            foreach (var item in infos.Where(t => Str(t?["targetId"]) == TargetId).ToList())
                infos.Remove(item);
            return m.ToJsonString();
        }
        // An event whose text never names the target cannot concern it.
        if (!names) return json;

        var info = m["params"]?["targetInfo"];
        var alvo = Str(info?["targetId"]);                     // targetCreated/targetInfoChanged
        var target = Str(m["params"]?["targetId"]);            // targetDestroyed/targetCrashed
        var sessionAlvo = Str(m["params"]?["sessionId"]);      // Target.attachedToTarget
        switch (Str(m["method"]))
        {
            case "Target.attachedToTarget" when alvo == TargetId:
                if (sessionAlvo != null) _sessions[sessionAlvo] = 0;
                return null;
            case "Target.targetCreated" or "Target.targetInfoChanged" when alvo == TargetId:
            case "Target.targetDestroyed" or "Target.targetCrashed" when target == TargetId:
                return null;
            // Detach events name the target only through params.targetId; dropping the session
            // stops later messages on it from being silenced.
            case "Target.detachedFromTarget":
                if (target == TargetId)
                {
                    if (sessionAlvo != null) _sessions.TryRemove(sessionAlvo, out _);
                    return null;
                }
                break;
        }
        return json;
    }

    /// <summary>
    /// A missing or non-string node gives null, so comparisons with TargetId simply fail.
    /// </summary>
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
