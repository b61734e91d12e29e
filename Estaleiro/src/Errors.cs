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
    private static readonly string LogFile = Path.Combine(AppPaths.Root, "erros.log");
    private static readonly object Gate = new();

    /// <summary>Appends the failure to the log; the log itself never throws.</summary>
    internal static void Log(string where, Exception error)
    {
        lock (Gate)
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {where}\n{error}\n\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
