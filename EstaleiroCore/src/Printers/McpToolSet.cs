using Estaleiro.Core.Secrets;

namespace Estaleiro.Core.Printers;

/// <summary>
/// The MCP tools joined into one: a single <c>tools/list</c> with every part's
/// tools, and each call handed to the part that owns the tool.
/// </summary>
public sealed class McpToolSet(params IMcpTools[] parts) : IMcpTools
{
    public System.Text.Json.Nodes.JsonArray Tools()
    {
        var all = new System.Text.Json.Nodes.JsonArray();
        foreach (var p in parts)
            foreach (var tool in p.Tools()) all.Add(tool?.DeepClone());
        return all;
    }

    public bool Handles(string tool) => parts.Any(p => p.Handles(tool));

    // Runs the tool on the first part that handles it.
    public Task<System.Text.Json.Nodes.JsonObject> CallAsync(string tool, System.Text.Json.Nodes.JsonObject args, Guid? tab, CancellationToken ct)
        => parts.First(p => p.Handles(tool)).CallAsync(tool, args, tab, ct);
}
