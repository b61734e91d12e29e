/*
 * Holds one parsed CDP request and reads typed values from its params; a missing or non-object
 * params, or a value of another kind, gives null or false.
 */
using System.Text.Json;

namespace Estaleiro.Core.Browser;

/// Um comando CDP, já interpretado. A forma é { id, sessionId?, method, params? }.
public sealed record CdpCommand(long Id, string Method, string? SessionId, JsonElement Params)
{
    public string? Text(string name)
    {
        if (Params.ValueKind == JsonValueKind.Object
            && Params.TryGetProperty(name, out var p)
            && p.ValueKind == JsonValueKind.String)
            return p.GetString();
        return null;
    }

    /// <summary>
    /// Only a JSON true counts; "true" or 1 gives false.
    /// </summary>
    public bool Flag(string name) =>
        Params.ValueKind == JsonValueKind.Object
        && Params.TryGetProperty(name, out var p)
        && p.ValueKind == JsonValueKind.True;
}
