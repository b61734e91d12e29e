using System.IO;
using Estaleiro.Core.Secrets;
using Estaleiro.Shell;
using System.Windows;
using System.Windows.Controls;

namespace Estaleiro.Settings;

/// <summary>
/// The secrets the user asks the Estaleiro to keep, side by side with where
/// they live. The list shows the names in the store; a value never comes back
/// to the screen once saved.
/// </summary>
public sealed class SecretsPanel : StackPanel
{
    /// <summary>
    /// Holds names only; values are written through it and never read back into this panel.
    /// </summary>
    readonly SecretStore _store;
    readonly ListBox _list;
    /// <summary>
    /// Replaced by SettingsUi.WithEmpty; starts as a no-op so Fill can call it before that runs.
    /// </summary>
    Action _listShown = () => { };
    readonly TextBlock _error;

    public SecretsPanel(SecretStore store)
    {
        _list = SettingsUi.List();
        _error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };

        _store = store;

        _list.MouseDoubleClick += (_, _) => Change();

        _error.SetResourceReference(TextBlock.ForegroundProperty, "StateAlert");
        _error.Margin = new Thickness(0, 8, 0, 0);

        var actions = SettingsUi.Row(
            SettingsUi.Button("Adicionar…", Add, primary: true),
            SettingsUi.Button("Trocar valor…", Change),
            SettingsUi.Button("Remover", Remove));
        actions.Margin = new Thickness(0, 10, 0, 0);

        var body = new StackPanel();
        body.Children.Add(SettingsUi.WithEmpty(_list, "Nenhum segredo guardado ainda.", out _listShown));
        body.Children.Add(_error);
        body.Children.Add(actions);

        Children.Add(SettingsUi.CardWith(
            "\uE72E", "Seus segredos",
            "Tokens e acessos que as sessões recebem como variáveis de ambiente (como GITHUB_TOKEN). "
          + "O valor não volta para a tela depois de salvo; para mudar, digite outro.",
            body));

        Children.Add(SettingsUi.Group("Pelo chat"));
        Children.Add(SettingsUi.Card(
            "\uE8BD", "Peça numa sessão",
            "Diga, por exemplo, “guarda meu token do GitHub”. O Estaleiro abre uma caixa para você "
          + "digitar o valor, que vai direto para o cofre sem passar pela conversa. "
          + "Trocar ou remover pelo chat sempre pede confirmação aqui."));

        Children.Add(SettingsUi.Group("Como ficam guardados"));
        Children.Add(SettingsUi.Card(
            "\uE8D7", "Cifrados na sua conta do Windows",
            $"Em {store.File}, com o DPAPI. Copiado para outro PC ou aberto por outro usuário, não abre. "
          + "Valem para as sessões que subirem depois de salvar; uma aba já aberta recebe quando o claude dela reabrir."));

        Fill();
    }

    static Button Btn(string text, Action click, bool first = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(first ? 0 : 8, 0, 0, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    Window? Owner => Window.GetWindow(this);

    /// <summary>
    /// Runs a store action; on a crypto, JSON or file error it logs, shows the error line and
    /// returns false. Other exceptions propagate. A later success hides the error again.
    /// </summary>
    bool Try(Action run)
    {
        try
        {
            run();
            _error.Visibility = Visibility.Collapsed;
            return true;
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
            or System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            Errors.Log("segredos", e);
            _error.Text = "Não consegui abrir os segredos (" + _store.File + "). Eles foram cifrados em outra conta do "
                        + "Windows ou o arquivo foi danificado; o Estaleiro não mexe nele.";
            _error.Visibility = Visibility.Visible;
            return false;
        }
    }

    void Fill()
    {
        Try(() => _list.ItemsSource = _store.Names());
        // Called even when reading failed, so the empty-state view follows whatever the list now
        // holds.
        _listShown();
    }

    void Add()
    {
        var got = SecretDialog.Ask(Owner, null);
        if (got is null) return;

        var exists = false;
        // Names compare case-insensitively, so adding "github_token" over "GITHUB_TOKEN" asks
        // before replacing it.
        if (!Try(() => exists = _store.Names().Contains(got.Name, StringComparer.OrdinalIgnoreCase))) return;
        if (exists && !Dialogs.Confirm(Owner, "Segredo", $"Já existe {got.Name}. Trocar o valor dele?", "Trocar", "Cancelar"))
            return;

        // Fill runs only when the write succeeded; otherwise the list keeps its last good
        // contents.
        if (Try(() => _store.Set(got.Name, got.Value))) Fill();
        // Reselects from the refreshed list by a case-insensitive match, since the stored spelling
        // may differ from what was typed.
        _list.SelectedItem = (_list.ItemsSource as IEnumerable<string>)?.FirstOrDefault(
            n => n.Equals(got.Name, StringComparison.OrdinalIgnoreCase));
    }

    void Change()
    {
        if (_list.SelectedItem is not string name) return;
        var got = SecretDialog.Ask(Owner, name);
        if (got is null) return;

        // The dialog returns the fixed name unchanged, so this always overwrites the selected
        // entry.
        if (Try(() => _store.Set(got.Name, got.Value))) Fill();
    }

    void Remove()
    {
        if (_list.SelectedItem is not string name) return;
        if (!Dialogs.Confirm(Owner, "Remover segredo",
                $"Remover {name}? As sessões que subirem depois não o recebem mais.", "Remover", "Cancelar"))
            return;

        // Confirmation comes before the store is touched; cancelling leaves everything as it was.
        if (Try(() => _store.Remove(name))) Fill();
    }
}
