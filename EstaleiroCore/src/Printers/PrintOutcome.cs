/*
 * Declares PrintOutcome, with two possible endings: Terminou and Falhou.
 */
namespace Estaleiro.Core.Printers;

public enum PrintOutcome { Terminou, Falhou }
