namespace Estaleiro.Core.Claude;

/// <summary>Por que uma pendência esperou a sessão.</summary>
public enum QueueReason
{
    /// <summary>Abrindo o grupo ou o terminal.</summary>
    Abrindo,
    /// <summary>O turno acabou.</summary>
    Turno,
}
