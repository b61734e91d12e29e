using System.Text.Json;

namespace Estaleiro.Core.Printers;

/// <summary>
/// Follows one connection's reports: merges each into <see cref="State"/> and tells when a print
/// it saw running ends. A new watch per connection, so a printer still showing the end of a print
/// after a reconnect does not tell it again.
/// </summary>
public sealed class PrinterWatch
{
    public PrinterState State { get; private set; } = PrinterState.Inicial;

    /// <summary>
    /// Merges the fields present in <c>{"print":{…}}</c> (the full report after pushall, partial
    /// ones after it). Returns the event when the state goes from a known one into FINISH or
    /// FAILED; invalid JSON or a message without <c>print</c> changes nothing and gives null.
    /// </summary>
    public PrintEvent? Apply(string reportJson)
    {
        PrinterState next;
        try
        {
            using var doc = JsonDocument.Parse(reportJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("print", out var print)
                || print.ValueKind != JsonValueKind.Object)
                return null;
            next = State with
            {
                Conectada = true,
                Erro = null,
                Estado = Text(print, "gcode_state") ?? State.Estado,
                Percentual = Number(print, "mc_percent") ?? State.Percentual,
                MinutosRestantes = Number(print, "mc_remaining_time") ?? State.MinutosRestantes,
                Trabalho = Text(print, "subtask_name") ?? State.Trabalho,
            };
        }
        catch (JsonException) { return null; }

        var before = State.Estado;
        State = next;
        if (before is null || before == next.Estado) return null;
        return next.Estado switch
        {
            "FINISH" => new PrintEvent(PrintOutcome.Terminou, next.Trabalho),
            "FAILED" => new PrintEvent(PrintOutcome.Falhou, next.Trabalho),
            _ => null,
        };
    }

    /// <summary>The WhatsApp notice for a print that ended.</summary>
    public static string Notice(string printerName, PrintEvent e) => (e.Resultado, string.IsNullOrWhiteSpace(e.Trabalho)) switch
    {
        (PrintOutcome.Terminou, false) => $"A impressora {printerName} terminou: {e.Trabalho}.",
        (PrintOutcome.Terminou, true) => $"A impressora {printerName} terminou a impressão.",
        (_, false) => $"A impressora {printerName} falhou: {e.Trabalho}.",
        _ => $"A impressora {printerName} falhou na impressão.",
    };

    static string? Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static int? Number(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
}
