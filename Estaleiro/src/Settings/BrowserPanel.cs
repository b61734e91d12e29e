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
    public BrowserPanel(BrowserInfo i)
    {
        Children.Add(SettingsUi.Card("\uE774", "Endereço para os agentes", i.Endpoint,
            SettingsUi.Button("Copiar", () => Clipboard.SetText(i.Endpoint))));
        Children.Add(SettingsUi.Card("\uE756", "dev-browser", i.DevBrowserCli ?? "dev-browser não encontrado"));
        Children.Add(SettingsUi.Card("\uE8B7", "Pasta do navegador", i.DataDir, SettingsUi.Button("Abrir pasta", () =>
        {
            try
            {
                Directory.CreateDirectory(i.DataDir);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{i.DataDir}\"") { UseShellExecute = true });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { }
        })));
    }
}
