namespace Estaleiro.Core.Sessions;

/// <summary>
/// Abre um arquivo no editor ou o mostra no Explorer. <c>%</c> é expansão de ambiente
/// e corromperia o caminho, por isso vai para o Explorer.
///
/// Camada: core, sem WinForms. Quem chama — a janela — só lança o que veio.
/// </summary>
public static class FileOpen
{
    /// <summary>
    /// Line numbers of zero, negative or null are left out of the -g argument. A path containing %
    /// always goes to Explorer, whether or not code.cmd is available.
    /// </summary>
    public static (string Exe, string Args) Command(string path, bool codeAvailable, int? line = null) =>
        codeAvailable && !path.Contains('%')
            ? ("code.cmd", line is > 0 ? $"-g \"{path}:{line}\"" : $"-g \"{path}\"")
            : ("explorer.exe", $"/select,\"{path}\"");
}
