using System.Text.Json.Nodes;

namespace Estaleiro.Core.Secrets;

/// <summary>
/// Uma ferramenta local exposta ao Claude Code do usuário como servidor MCP embutido.
/// </summary>
public interface IMcpTools
{
    /// <summary>As descrições entregues ao CLI com <c>tools/list</c>.</summary>
    JsonArray Tools();

    /// <summary>Se esta ferramenta é minha.</summary>
    bool Handles(string tool);

    /// <summary>Uma chamada, com os argumentos do CLI.</summary>
    /// <remarks><paramref name="tab"/> é a aba de onde a chamada veio, se houver.</remarks>
    Task<JsonObject> CallAsync(string tool, JsonObject args, Guid? tab, CancellationToken ct);
}
