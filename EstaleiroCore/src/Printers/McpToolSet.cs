using System.Text.Json.Nodes;
using Estaleiro.Core.Secrets;

namespace Estaleiro.Core.Printers;

/// <summary>
/// The MCP tools joined into one: a single <c>tools/list</c> with every part's
/// tools, and each call handed to the part that owns the tool.
/// </summary>
public sealed class McpToolSet(params IMcpTools[] parts) : IMcpTools
{
    public JsonArray Tools()
    {
        var all = new JsonArray();
        foreach (var p in parts)
            foreach (var tool in p.Tools()) all.Add(tool?.DeepClone());
        return all;
    }

    public bool Handles(string tool) => parts.Any(p => p.Handles(tool));

    // Runs the tool on the first part that handles it.
    public Task<JsonObject> CallAsync(string tool, JsonObject args, Guid? tab, CancellationToken ct)
        => parts.First(p => p.Handles(tool)).CallAsync(tool, args, tab, ct);
}
