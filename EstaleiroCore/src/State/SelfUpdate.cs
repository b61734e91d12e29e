using System.IO;

namespace Estaleiro.Core.State;

/// <summary>
/// A atualização do instalado.
///
/// Camada: core, sem WinForms. <see cref="Applies"/> exige estar no destino do
/// instalador, não só ter um checkout.
/// </summary>
public static class SelfUpdate
{
    public const string VersionFile = "versao.txt";
    public const string Script = "atualizar.ps1";

    /// <summary>Se deve conversar com o clone.</summary>
    public static bool Applies(string baseDir, string localAppData, string clone) =>
        !string.IsNullOrEmpty(clone)
        && File.Exists(Path.Combine(clone, Script))
        && SameDir(baseDir, Path.Combine(localAppData, "Programs", "Estaleiro"));

    /// <summary>
    /// O modo que vale para esta máquina: o clone vence o canal, o canal vem em segundo,
    /// e sem nenhum dos dois fica desligado. Canal ausente ou só espaço não conta.
    /// </summary>
    public static ModoAtualizacao Modo(bool applies, string? canal) =>
        applies ? ModoAtualizacao.Clone
        : !string.IsNullOrWhiteSpace(canal) ? ModoAtualizacao.Canal
        : ModoAtualizacao.Desligado;

    /// <summary>A versão que está em disco; se não há o carimbo, um texto vazio.</summary>
    public static string Installed(string baseDir)
    {
        // A missing or unreadable stamp both give "", so Behind treats any non-blank remote
        // version as new.
        try
        {
            var file = Path.Combine(baseDir, VersionFile);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Algo novo. Igualdade, não <c>atual &lt; remota</c>: o número anda nos dois sentidos
    /// e reverter não é a mesma coisa que estar desatualizado.
    /// </summary>
    public static bool Behind(string installed, string latest) =>
        !string.IsNullOrWhiteSpace(latest)
        && !string.Equals(installed, latest.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Full paths are compared without trailing separators and ignoring case, so "C:\X\" and "c:\x"
    /// are equal.
    /// </summary>
    private static bool SameDir(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                      Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
