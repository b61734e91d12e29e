using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Estaleiro.Browser;

namespace Estaleiro.Settings;

/// <summary>Navegador: o endereço que os agentes usam para controlar o navegador do Estaleiro, o dev-browser e a pasta do perfil.</summary>
public sealed class BrowserPanel : StackPanel
{
    public BrowserPanel(BrowserInfo info)
    {
        Children.Add(SettingsUi.Card("\uE774", "Endereço para os agentes", info.Endpoint,
            SettingsUi.Button("Copiar", () => Clipboard.SetText(info.Endpoint))));
        Children.Add(SettingsUi.Card("\uE756", "dev-browser", info.DevBrowserCli ?? "dev-browser não encontrado"));
        Children.Add(SettingsUi.Card("\uE8B7", "Pasta do navegador", info.DataDir, SettingsUi.Button("Abrir pasta", () =>
        {
            try
            {
                // The folder is created first, so the button works even before the browser has
                // used it.
                Directory.CreateDirectory(info.DataDir);
                // The path is quoted so folders with spaces reach Explorer as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{info.DataDir}\"") { UseShellExecute = true });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { }
        })));
    }
}
