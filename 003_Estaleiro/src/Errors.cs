using System.IO;
using Estaleiro.Core.State;

namespace Estaleiro;

/// Registro de falhas engolidas, arquivadas em erros.log.
internal static class Errors
{
    /// <summary>
    /// The path is built once, when the class is first used, from the root that AppPaths holds at
    /// that moment.
    /// </summary>
    private static readonly string File = Path.Combine(AppPaths.Root, "erros.log");
    private static readonly object Gate = new();

}
