/*
 * Offers one MCP tool that reports, for each printer, its state summary and who gets a WhatsApp
 * notice. The data comes from the delegate supplied at construction.
 */
using System.Text.Json.Nodes;
using Estaleiro.Core.Secrets;

namespace Estaleiro.Core.Printers;

/// <summary>
/// The printers as an MCP tool: the assistant can ask what each printer is
/// doing and who is told on WhatsApp when a print ends.
/// </summary>
public sealed class PrintersMcp(Func<IReadOnlyList<(Impressora P, PrinterState S)>> printers) : IMcpTools
{
    const string Status = "impressoras_status";

    public JsonArray Tools() =>
        JsonNode.Parse("""
        [
          {
            "name": "impressoras_status",
            "description": "O que cada impressora 3D Bambu Lab do escritório está fazendo agora (imprimindo e quanto falta, parada, terminou, falhou, sem conexão) e quem recebe o aviso no WhatsApp quando uma impressão acaba. As impressoras e os avisos se configuram em Configurações → Impressoras do Estaleiro.",
            "inputSchema": { "type": "object", "properties": {} }
          }
        ]
        """)!.AsArray();

    public bool Handles(string tool) => tool == Status;

    public Task<JsonObject> CallAsync(string tool, JsonObject args, Guid? tab, CancellationToken ct)
    {
        // The delegate is called on every request, so the answer reflects the states at that
        // moment. The tool's args and tab are not used.
        var lista = printers();
        // Each printer takes one line, for example "- X: <Resumo>. Avisa no WhatsApp: ninguém (só
        // quando termina)".
        var texto = lista.Count == 0
            ? "Nenhuma impressora configurada. A pessoa acrescenta em Configurações → Impressoras do Estaleiro."
            : string.Join("\n", lista.Select(p => $"- {p.P.Nome}: {p.S.Resumo}. " + $"Avisa no WhatsApp: {(p.P.Avisar.Count == 0 ? "ninguém" : string.Join(", ", p.P.Avisar))}{(p.P.AvisarFalha ? " (também se falhar)" : " (só quando termina)")}"));

        // An empty printer list still counts as a normal result, so isError stays false.
        return Task.FromResult(new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = texto }),
            ["isError"] = false
        });
    }
}
