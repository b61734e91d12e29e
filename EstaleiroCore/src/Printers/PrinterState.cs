namespace Estaleiro.Core.Printers;

/// <summary>
/// What a printer last said: connected or why not, its raw Bambu state (<c>print.gcode_state</c>),
/// progress, minutes left and the job name. <see cref="Resumo"/> puts it in words.
/// </summary>
public sealed record PrinterState(bool Conectada, string? Erro, string? Estado,
                                  int? Percentual, int? MinutosRestantes, string? Trabalho)
{
    public static PrinterState Inicial { get; } = new(false, null, null, null, null, null);

    /// <summary>
    /// The state in a few words, without a final period: "sem conexão", "imprimindo 45% (faltam
    /// 1 h 05 min)", "preparando", "pausada", "terminou", "falhou" or "parada". Computed, because
    /// the monitor only flips <see cref="Conectada"/> and <see cref="Erro"/> on the last state.
    /// </summary>
    public string Resumo => !Conectada ? "sem conexão" : Estado switch
    {
        "RUNNING" => Imprimindo(),
        "PREPARE" or "SLICING" => "preparando",
        "PAUSE" => "pausada",
        "FINISH" => "terminou",
        "FAILED" => "falhou",
        _ => "parada",
    };

    // Parts the printer did not send are left out.
    string Imprimindo()
    {
        var text = "imprimindo";
        if (Percentual is int pct) text += $" {pct}%";
        if (MinutosRestantes is int min)
            text += min >= 60 ? $" (faltam {min / 60} h {min % 60:00} min)" : $" (faltam {min} min)";
        return text;
    }
}
