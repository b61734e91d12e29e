using Estaleiro.Core.Sessions;

namespace Estaleiro.Core.Accounts;

/// <summary>
/// Quando a troca de conta pode acontecer, sem rede nem terminal.
///
/// No máximo uma troca a cada <see cref="MinInterval"/>, e só na borda em que o turno terminou
/// (<see cref="ShouldSwapAfterStop"/>). A troca no meio do turno arma um <c>continue</c> para o
/// SessionStart seguinte.
/// </summary>
public sealed class SwapGuard
{
    /// <summary>
    /// Limits swaps to one every 60 s, so repeated limit signals cannot make accounts bounce back
    /// and forth.
    /// </summary>
    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(60);

    private DateTimeOffset? _lastSwap;
    private bool _continuePending;
    private bool _draft;

    /// <summary>O instante da última entrada digitada.</summary>
    private DateTimeOffset _lastKey = DateTimeOffset.MinValue;

    private static readonly TimeSpan IdleQuiet = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A SessionStart more than 2 minutes after the swap no longer resumes the old turn.
    /// </summary>
    private static readonly TimeSpan ContinueValidFor = TimeSpan.FromMinutes(2);

    public static bool ShouldSwapAfterStop(SessionStatus status) => status == SessionStatus.Concluida;

    public bool CanSwap(DateTimeOffset now)
        => _lastSwap is not { } last || now - last >= MinInterval;

    /// <summary>
    /// Troca feita. <paramref name="midTurn"/>: foi no meio do turno: arma o <c>continue</c> pelo
    /// SessionStart.
    /// </summary>
    public void Swapped(DateTimeOffset now, bool midTurn)
    {
        _lastSwap = now;
        // A swap made at a turn boundary clears any continue that was still armed.
        _continuePending = midTurn;
    }

    /// <summary>Gasta o <c>continue</c> se o lançamento for o da troca (dentro da janela).</summary>
    public bool TakeContinue(string hookEventName, DateTimeOffset now)
    {
        if (!_continuePending || hookEventName != "SessionStart") return false;
        // Disarmed even when the window has expired, so a late SessionStart cannot trigger a
        // continue later.
        _continuePending = false;
        return _lastSwap is { } last && now - last <= ContinueValidFor;
    }

    /// <summary>Desarma o <c>continue</c> pendente.</summary>
    public void CancelContinue() => _continuePending = false;

    /// <summary>
    /// O digitado deste instante. Enquanto houver rascunho (texto aguardando envio), a troca espera.
    /// O início de uma colagem ou texto comum abre rascunho; <c>^C</c> ou Enter o fecha; sequências
    /// de controle sozinhas não mexem.
    /// </summary>
    public void Input(string text, DateTimeOffset now)
    {
        _lastKey = now; // qualquer entrada zera a contagem de ociosidade
        if (text.Length == 0) return;
        // Bracketed-paste start: the pasted text is treated as an unsent draft even if it contains
        // a carriage return.
        if (text.StartsWith("\u001b[200~", StringComparison.Ordinal)) { _draft = true; return; }
        // Ctrl+C anywhere, or a plain line ending in Enter, discards or sends the draft; an escape
        // sequence ending in \r does not.
        if (text.Contains('\u0003') || (text.EndsWith('\r') && text[0] != '\u001b')) { _draft = false; return; }
        // A lone escape sequence, such as an arrow key, leaves the draft state as it is.
        if (text[0] != '\u001b') _draft = true;
    }

    public void Submitted() => _draft = false;

    /// <summary>Ocioso e sem rascunho há <see cref="IdleQuiet"/>: a troca pode seguir sem queimar o que o humano pensa.</summary>
    public bool IdleReady(DateTimeOffset now) => !_draft && now - _lastKey >= IdleQuiet;
}
