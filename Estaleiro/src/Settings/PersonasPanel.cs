using System.IO;
using System.Windows;
using System.Windows.Controls;
using Estaleiro.Core.Agents;
using Estaleiro.Projects;
using Estaleiro.Sessions;
using Estaleiro.Shell;

namespace Estaleiro.Settings;

/// <summary>
/// Personas: a biblioteca do usuário e os projetos em que cada uma atende. O texto, o modelo, o
/// esforço e o avatar se editam na página de agentes de baixo, a mesma das configurações do projeto.
/// Os vínculos valem no próximo menu de agentes de uma aba nova.
/// </summary>
public sealed class PersonasPanel : StackPanel
{
    private readonly SessionManager _sessions;
    private readonly MainWindow _main;
    private readonly StackPanel _cards = new();
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
    private readonly AgentsPage _editor = new();

    private PersonaStore Personas => _sessions.Personas;

    public PersonasPanel(SessionManager sessions, MainWindow main)
    {
        _sessions = sessions;
        _main = main;
        _error.SetResourceReference(TextBlock.ForegroundProperty, "StateAlert");
        _error.Margin = new Thickness(0, 0, 0, 8);
        var actions = SettingsUi.Row(SettingsUi.Button("Nova persona…", Create, primary: true), SettingsUi.Button("Importar…", Import));
        actions.Margin = new Thickness(0, 0, 0, 12);
        Children.Add(actions);
        Children.Add(_error);
        Children.Add(_cards);
        Children.Add(SettingsUi.Group("Editar"));
        Children.Add(_editor);
        Fill();
    }

    /// <summary>Disposes the agents page's browser when the window closes.</summary>
    public void Shutdown() => _editor.Shutdown();

    private void Fill()
    {
        _cards.Children.Clear();
        var list = Personas.List();
        var links = _sessions.Settings.Read().Personas;
        if (list.Count == 0) _cards.Children.Add(SettingsUi.Muted("Nenhuma persona ainda."));
        foreach (var def in list)
        {
            var name = def.Name;
            var dirs = links.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value ?? [];
            var body = new StackPanel();
            if (dirs.Count == 0) body.Children.Add(SettingsUi.Muted("Não atende nenhum projeto.", 12));
            foreach (var dir in dirs)
            {
                var unlink = SettingsUi.Button("Desvincular", () => Run(() => _sessions.UpdateLinks(m => PersonaLinks.Unlink(m, name, dir))));
                var path = SettingsUi.Muted(dir, 12);
                path.VerticalAlignment = VerticalAlignment.Center;
                var row = SettingsUi.Row(path, unlink);
                row.Margin = new Thickness(0, 2, 0, 2);
                body.Children.Add(row);
            }
            var buttons = new List<UIElement> { SettingsUi.Button("Vincular a um projeto…", () => Link(name)) };
            if (!CentralPersona.Is(name, true)) buttons.Add(SettingsUi.Button("Renomear…", () => Rename(def)));
            buttons.Add(SettingsUi.Button("Apagar…", () => Delete(name)));
            var actions = SettingsUi.Row([.. buttons]);
            actions.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(actions);
            _cards.Children.Add(SettingsUi.CardWith("\uE716", name, FirstLine(def.Description), body));
        }
        // Shown again after every change, so the editor lists what the library holds now.
        _editor.Show([new AgentsSection("Personas", null, [.. list.Select(d =>
            new OverviewAgent(d, Personas.FileOf(d.Name), AgentFrontmatter.StampOf(Personas.FileOf(d.Name))))])], null);
    }

    /// <summary>Runs a change to the library or the links; the store's refusals ("Já existe…", "Nome inválido…") show on the page.</summary>
    private void Run(Action change)
    {
        try
        {
            change();
            _error.Visibility = Visibility.Collapsed;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ShowError(e.Message);
        }
        Fill();
    }

    private void ShowError(string text)
    {
        _error.Text = text;
        _error.Visibility = Visibility.Visible;
    }

    private string? Folder(string title)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
        return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FolderName : null;
    }

    private void Link(string name)
    {
        if (Folder("Projeto em que " + name + " atende") is { } dir)
            Run(() => _sessions.UpdateLinks(m => PersonaLinks.Link(m, name, dir)));
    }

    private void Create()
    {
        var owner = Window.GetWindow(this);
        var name = Prompt.Ask(owner, "Nova persona", "Nome (minúsculas, dígitos e hífens)", "", "Continuar")?.Trim();
        if (name is null) return;
        if (!AgentDefinition.IsValidName(name)) { ShowError("Nome inválido: " + name); return; }
        var desc = Prompt.Ask(owner, "Nova persona", "Descrição (quando chamar " + name + ")", "");
        if (desc is null) return;
        // Like one made by the editor, a new persona carries its memory note.
        Run(() => Personas.Save(new AgentDefinition(name, desc.Trim(), null, null, PersonaStore.MemoryNote(Personas.Dir(name)), [])));
    }

    private void Rename(AgentDefinition def)
    {
        var from = def.Name;
        var to = Prompt.Ask(Window.GetWindow(this), "Renomear persona", "Novo nome", from)?.Trim();
        if (to is null || to == from) return;
        Run(() =>
        {
            Personas.Save(def with { Name = to }, oldName: from);
            _sessions.UpdateLinks(m => PersonaLinks.Rename(m, from, to));
            _sessions.RenamePersona(from, to);
        });
    }

    private void Delete(string name)
    {
        if (!Dialogs.Confirm(Window.GetWindow(this), "Apagar persona",
                $"Apagar a persona {name}? A pasta dela vai para a lixeira da biblioteca (.lixeira) e os vínculos saem.", "Apagar"))
            return;
        Run(() =>
        {
            Personas.Delete(name);
            _sessions.UpdateLinks(m => PersonaLinks.Remove(m, name));
            // The central panel goes with its persona; the next start seeds it again.
            if (CentralPersona.Is(name, true)) _main.DiscardCentral();
        });
    }

    private void Import()
    {
        if (Folder("Pasta com persona.md, AGENTS.md ou CLAUDE.md") is not { } dir) return;
        var name = Prompt.Ask(Window.GetWindow(this), "Importar persona", "Nome da persona", "")?.Trim();
        if (name is null) return;
        Run(() => Personas.Import(dir, name));
    }

    private static string FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
}
