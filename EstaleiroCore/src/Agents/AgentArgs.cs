using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Estaleiro.Core.Agents;

/// Os argumentos com que um agente é lançado: pelo nome, ou com a definição da persona em
/// JSON e a pasta a acrescentar.
public sealed record AgentArgs(string Name, string? AgentsJson, string? AddDir)
{
    /// Um subagent, só pelo nome.
    public static AgentArgs Subagent(string name) => new(name, null, null);

    /// A persona dada, com a sua pasta.
    public static AgentArgs Persona(AgentDefinition def, string personaDir)
    {
        // An empty description falls back to the name, so the field is never blank.
        JsonObject entry = new()
        {
            ["description"] = def.Description is { Length: > 0 } ? def.Description : def.Name,
            ["prompt"] = def.Body,
        };
        // Model and tools are optional; when they are left out, the agent keeps its own defaults.
        if (def.Model is { Length: > 0 } m) entry["model"] = m;
        if (def.ToolList.Count > 0)
            entry["tools"] = new JsonArray(def.ToolList.Select(t => (JsonNode?)t).ToArray());

        // The persona is keyed by its name, the same name passed as Name.
        var agents = new JsonObject { [def.Name] = entry };
        // O codificador por omissão escapa caracteres como & e <; este deixa-os em bruto.
        var raw = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        return new(def.Name, agents.ToJsonString(raw), personaDir);
    }
}
