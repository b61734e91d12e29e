using System.Windows;
using System.Windows.Controls;
using Estaleiro.Core.Projects;
using Estaleiro.Core.State;

namespace Estaleiro.Settings;

/// <summary>
/// Projetos: as raízes do Doca (só para ver) e os locais a mais, guardados com o caminho inteiro.
/// A árvore da janela é refeita com <c>ApplySettings</c> quando as configurações fecham.
/// </summary>
public sealed class ProjectsPanel : StackPanel
{
    private readonly JsonStore<AppSettings> _settings;
    private readonly ListBox _extras = SettingsUi.List();
    private Action _extrasShown = () => { };

    public ProjectsPanel(JsonStore<AppSettings> settings)
    {
        _settings = settings;

        var doca = new StackPanel();
        var roots = DocaRoots.Read(DocaRoots.DefaultPath);
        if (roots.Count == 0) doca.Children.Add(SettingsUi.Muted("O Doca não tem pastas de projetos."));
        foreach (var r in roots) doca.Children.Add(SettingsUi.Muted(r));
        Children.Add(SettingsUi.CardWith("\uE8B7", "Pastas do Doca", "Vêm do Doca; mude por lá.", doca));

        var actions = SettingsUi.Row(SettingsUi.Button("Adicionar…", Add, primary: true), SettingsUi.Button("Remover", Remove));
        actions.Margin = new Thickness(0, 10, 0, 0);
        var body = new StackPanel();
        body.Children.Add(SettingsUi.WithEmpty(_extras, "Nenhum local a mais.", out _extrasShown));
        body.Children.Add(actions);
        Children.Add(SettingsUi.CardWith("\uE8F4", "Locais a mais",
            "Pastas que a barra lateral mostra além das do Doca.", body));
        Fill();
    }

    private void Fill()
    {
        _extras.ItemsSource = _settings.Read().LocaisExtras.ToList();
        _extrasShown();
    }

    private void Add()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Local de projetos" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var dir = dialog.FolderName;
        _settings.Update(s =>
        {
            if (!s.LocaisExtras.Contains(dir, StringComparer.OrdinalIgnoreCase))
                s.LocaisExtras.Add(dir);
        });
        Fill();
    }

    private void Remove()
    {
        if (_extras.SelectedItem is not string dir) return;
        _settings.Update(s => s.LocaisExtras.RemoveAll(x => string.Equals(x, dir, StringComparison.OrdinalIgnoreCase)));
        Fill();
    }
}
