/*
 * Settings panel that shows and edits the list of WhatsApp recipients kept by WhatsAppContacts.
 * When a WhatsAppHost is given, it also adds a message-title setting, a test-send form and a
 * connection status card. Every add, edit or remove goes through Change: it reloads the file, lets
 * the action alter a fresh list, saves it, and only then calls Fill to refresh both the list box
 * and the test recipient picker. If a load fails, _readable becomes false and Change refuses every
 * later save, so a file that could not be read is not overwritten. Sending and connection checks
 * are awaited calls on the host page.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Estaleiro.Core.State;
using Estaleiro.Core.WhatsApp;
using Estaleiro.Shell;
using Estaleiro.WhatsApp;

namespace Estaleiro.Settings;

public sealed class WhatsAppPanel : StackPanel
{
    private readonly WhatsAppContacts _contacts;
    private readonly ListBox _list;
    /// <summary>
    /// Fill calls this after each reload so the wrapper returned by SettingsUi.WithEmpty can react
    /// to the new items.
    /// </summary>
    private Action _listShown;
    private readonly TextBlock _error;
    /// <summary>
    /// Latest loaded snapshot, used as ItemsSource by both _list and _testTo. It is set to empty
    /// when the load fails.
    /// </summary>
    private IReadOnlyList<WhatsAppContact> _current;
    private readonly WhatsAppHost _page;
    private readonly JsonStore<AppSettings> _settings;
    private readonly TextBlock _connection;
    private readonly ComboBox _testTo;
    private readonly TextBox _testText;
    private readonly TextBlock _testStatus;
    /// <summary>
    /// Stays null when no host page was given, and SendTest checks for that before doing anything.
    /// </summary>
    private Button _testButton;
    /// <summary>
    /// Set by each Fill. Once it is false, Change returns early, and only Change calls Fill again,
    /// so edits stay blocked for the life of the panel.
    /// </summary>
    private bool _readable = true;

    public WhatsAppPanel(WhatsAppContacts contacts, WhatsAppHost page = null, JsonStore<AppSettings> settings = null)
    {
        _list = SettingsUi.List(220, "Linha");
        _listShown = static () => { };
        _error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        _current = [];
        // Conferir o login abre a página; desenhar isso na hora que a janela abre a travaria.
        _connection = SettingsUi.Muted("Conferindo a conexão…");
        _testTo = new ComboBox { MinWidth = 260, DisplayMemberPath = "Linha" };
        _testText = new TextBox { Text = "Teste de envio pelo Estaleiro.", MinWidth = 260, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 120 };
        _testStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        _contacts = contacts;
        _page = page;
        _settings = settings;
        // Edit does nothing when no row is selected, so double-clicking empty space is harmless.
        _list.MouseDoubleClick += (_, _) => Edit();

        _error.SetResourceReference(TextBlock.ForegroundProperty, "StateAlert");
        _error.Margin = new Thickness(0, 8, 0, 0);

        var buttons = SettingsUi.Row(SettingsUi.Button("Adicionar…", Add, primary: true), SettingsUi.Button("Editar…", Edit), SettingsUi.Button("Remover", Remove));
        buttons.Margin = new Thickness(0, 10, 0, 0);

        var body = new StackPanel();
        body.Children.Add(SettingsUi.WithEmpty(_list, "Ninguém ainda. Adicione aqui ou peça numa sessão para guardar um contato.", out _listShown));
        body.Children.Add(_error);
        body.Children.Add(buttons);
        Children.Add(SettingsUi.CardWith("\uE716", "Pessoas que podem receber",
            "As sessões só mandam mensagem para quem está nesta lista. Pessoas vão pelo número; grupos e contatos sem número, pelo nome exato na busca do WhatsApp.",
            body));

        // The title and test cards need the host page, and the title card also needs the settings
        // store.
        if (_page != null)
        {
            if (_settings != null)
            {
                // Vira negrito lá do outro lado; escolher arquivo por arquivo (a ata, o resumo) repetiria em cada um.
                Children.Add(SettingsUi.Group("Título das mensagens"));
                var titleBox = new TextBox { Text = settings.Read().WhatsAppTitulo, MinWidth = 260 };
                var preview = SettingsUi.Muted("");
                preview.Margin = new Thickness(0, 8, 0, 0);
                void ShowPreview() => preview.Text = titleBox.Text.Trim().Length == 0
                    ? "Sem título: a mensagem vai como foi escrita."
                    : "As mensagens começam com “" + titleBox.Text.Trim() + "” em negrito, numa linha só dele.";
                // Each keystroke saves the trimmed title. An empty value means messages go out
                // without a title, as the preview text says.
                titleBox.TextChanged += (_, _) =>
                {
                    var value = titleBox.Text.Trim();
                    settings.Update(s => s.WhatsAppTitulo = value);
                    ShowPreview();
                };
                ShowPreview();

                var titlesBody = new StackPanel();
                titlesBody.Children.Add(titleBox);
                titlesBody.Children.Add(preview);
                Children.Add(SettingsUi.CardWith("\uE8D2", "Primeira linha de tudo o que o Estaleiro envia",
                    "Vale para as mensagens das sessões, o Testar envio e os avisos das impressoras. Deixe em branco para enviar sem título.", titlesBody));
            }

            Children.Add(SettingsUi.Group("Testar envio"));
            _testButton = SettingsUi.Button("Enviar teste…", () => SendTest(), primary: true);
            var testBody = new StackPanel();
            testBody.Children.Add(new TextBlock { Text = "Para", Margin = new Thickness(0, 0, 0, 4) });
            testBody.Children.Add(_testTo);
            testBody.Children.Add(new TextBlock { Text = "Mensagem", Margin = new Thickness(0, 10, 0, 4) });
            testBody.Children.Add(_testText);
            var row = SettingsUi.Row(_testButton);
            row.Margin = new Thickness(0, 10, 0, 0);
            testBody.Children.Add(row);
            testBody.Children.Add(_testStatus);
            Children.Add(SettingsUi.CardWith("\uE724", "Mandar uma mensagem agora",
                "Pelo mesmo caminho das sessões, em segundo plano: o WhatsApp escondido do Estaleiro abre a conversa, confere o texto, envia e espera a mensagem sair do relógio. Para testar sem incomodar ninguém, adicione você mesmo na lista.",
                testBody));
        }

        Children.Add(SettingsUi.Group("Conexão"));
        if (_page != null)
        {
            var show = SettingsUi.Button("Mostrar o WhatsApp", () => _ = ShowPage());
            var check = SettingsUi.Button("Conferir", () => _ = RefreshConnection());
            var connectionBody = new StackPanel();
            connectionBody.Children.Add(SettingsUi.Muted("O WhatsApp Web fica escondido dentro do Estaleiro, com perfil próprio: os envios não abrem nada na tela. Mostre-o para escanear o QR code (WhatsApp no celular → Aparelhos conectados) ou para ver uma conversa; ao fechar a janela, ele volta para trás e continua conectado."));
            _connection.Margin = new Thickness(0, 8, 0, 0);
            connectionBody.Children.Add(_connection);
            Children.Add(SettingsUi.CardWith("\uE8F2", "WhatsApp do Estaleiro", null, connectionBody, SettingsUi.Row(show, check)));
            // Loaded can fire again whenever the panel re-enters the visual tree, and each time it
            // re-checks the connection.
            Loaded += (_, _) => _ = RefreshConnection();
        }
        Children.Add(SettingsUi.Group("Como as sessões enviam"));
        Children.Add(SettingsUi.Card("\uE8BD", "Sempre com o seu sim",
            "Antes de enviar, a sessão mostra para quem vai e o texto exato e espera você confirmar. O Estaleiro confere o rascunho e o nome da conversa antes de enviar e espera a mensagem sair do relógio."));
        Children.Add(SettingsUi.Card("\uE8FA", "Pessoa nova só quando você pedir",
            "Quem não está nesta lista não recebe, peça a sessão o que pedir: é o Estaleiro que envia e confere. Se uma sessão quiser acrescentar alguém, você confirma numa caixa na tela."));

        Children.Add(SettingsUi.Group("Onde fica"));
        var open = SettingsUi.Button("Abrir pasta", () =>
        {
            // The folder is created first so Explorer has something to open even before the list
            // was ever saved. The path is quoted so spaces in it survive.
            var folder = Path.GetDirectoryName(_contacts.File)!;
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        });
        Children.Add(SettingsUi.Card("\uE8B7", "Só nesta máquina", "Em " + contacts.File + ", em texto (não é cifrado).", open));

        Fill();
    }

    private Window Owner => Window.GetWindow(this);

    /// <summary>
    /// Only IO, JSON and access errors are caught, logged and shown; any other exception
    /// propagates. A successful run hides _error, which also clears an earlier message from Warn.
    /// </summary>
    private bool Try(Action run)
    {
        try { run(); _error.Visibility = Visibility.Collapsed; return true; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Errors.Log("whatsapp", e);
            _error.Text = "Não consegui ler a lista (" + _contacts.File + "). Confira o arquivo; o Estaleiro não grava por cima dele.";
            _error.Visibility = Visibility.Visible;
            return false;
        }
    }

    private void Fill(string select = null)
    {
        // The assignment inside the condition records readability. If Load throws, _current would
        // keep its old value, so it is reset to empty here.
        if (!(_readable = Try(() => _current = _contacts.Load())))
        {
            _current = [];
        }
        _list.ItemsSource = _current;

        // O seletor de teste já estava preenchido: a lista mudou por baixo dele e o nome
        // podia sumir ou apontar para uma pessoa a menos.
        var chosen = (_testTo.SelectedItem as WhatsAppContact)?.Nome;
        _testTo.ItemsSource = _current;
        // Matching is by exact name here, and the fallback is the first contact, or null when the
        // list is empty. If the chosen "Ana" was just removed, the picker moves to the first
        // entry.
        _testTo.SelectedItem = _current.FirstOrDefault(c => c.Nome == chosen) ?? _current.FirstOrDefault();

        // After Add or Edit this highlights the saved contact, matching its name without regard to
        // case. Remove passes null, which clears the selection.
        _list.SelectedItem = select == null ? null : _current.FirstOrDefault(c => c.Nome.Equals(select, StringComparison.CurrentCultureIgnoreCase));
        _listShown();
    }

    /// <summary>
    /// Reads the file again instead of using _current, so the edit applies to what is on disk now.
    /// The edit returns false to abort without saving. The view is refilled only when the save
    /// succeeded.
    /// </summary>
    private void Change(Func<List<WhatsAppContact>, bool> edit, string select)
    {
        if (!_readable)
        {
            return;
        }
        var list = new List<WhatsAppContact>();
        if (!Try(() => list = [.. _contacts.Load()]))
        {
            return;
        }
        if (!edit(list))
        {
            return;
        }
        if (Try(() => _contacts.Save(list)))
        {
            Fill(select);
        }
    }

    // Manda pelo mesmo caminho das sessões, em segundo plano: quem envia é o WhatsApp
    // escondido do Estaleiro, e a página só mostra o resultado.
    private async Task SendTest()
    {
        if (_page == null || _testButton == null)
        {
            return;
        }
        if (_testTo.SelectedItem is not WhatsAppContact to)
        {
            ShowTest(false, "Escolha para quem enviar (adicione alguém na lista acima).");
            return;
        }
        var text = _testText.Text.Trim();
        if (text.Length == 0)
        {
            ShowTest(false, "Escreva a mensagem.");
            return;
        }
        // Groups and contacts without a number are shown by name alone. Everyone else is shown as
        // the name followed by the readable number in parentheses.
        var target = to.Grupo || string.IsNullOrEmpty(to.Numero) ? to.Nome : to.Nome + " (" + to.NumeroLegivel + ")";
        if (!Dialogs.Confirm(Owner, "Enviar pelo WhatsApp", "Enviar para " + target + ":\n\n" + text, "Enviar"))
        {
            return;
        }

        // Both controls are locked while the send is awaited so a second send cannot start. The
        // finally block unlocks them even if SendAsync throws.
        _testButton.IsEnabled = false;
        _testTo.IsEnabled = false;
        ShowTest(null, "Enviando em segundo plano… o WhatsApp abre a conversa e confere o texto (leva alguns segundos).");
        try
        {
            var started = DateTime.Now;
            var result = await _page.SendAsync(to, text);
            var (sent, label) = WhatsAppSend.Describe(result);
            // The raw result is shown trimmed in brackets, next to the elapsed seconds with no
            // decimals; for example, 4.6 s is shown as "5 s".
            ShowTest(sent, label + "\n[" + result.Trim() + "] em " + (DateTime.Now - started).TotalSeconds.ToString("0") + " s. Os passos ficam em whatsapp\\ultimo-envio.txt.");
        }
        finally
        {
            _testButton.IsEnabled = true;
            _testTo.IsEnabled = true;
        }
    }

    private async Task ShowPage()
    {
        // The state is checked again once ShowAsync completes, since the user may have just
        // scanned the QR code.
        await _page.ShowAsync(Window.GetWindow(this));
        await RefreshConnection();
    }

    private async Task RefreshConnection()
    {
        if (_page == null)
        {
            return;
        }
        _connection.Text = "Conferindo a conexão…";
        _connection.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        // Only three state strings are recognised. Any other value, including a failed open, shows
        // the error message in the alert colour.
        var (text, role) = await _page.StateAsync() switch
        {
            "conectado" => ("Conectado.", "StateDone"),
            "qr" => ("Desconectado: use Mostrar o WhatsApp e escaneie o QR code.", "StateAlert"),
            "carregando" => ("Ainda carregando; confira de novo em instantes.", "Muted"),
            _ => ("Não deu para abrir o WhatsApp do Estaleiro (veja o log de erros).", "StateAlert"),
        };
        _connection.Text = text;
        _connection.SetResourceReference(TextBlock.ForegroundProperty, role);
    }

    private void ShowTest(bool? sent, string text)
    {
        _testStatus.Text = text;
        // null means the send is still in progress and uses the muted colour; true uses StateDone
        // and false uses StateAlert.
        _testStatus.SetResourceReference(TextBlock.ForegroundProperty, sent == null ? "Muted" : sent == true ? "StateDone" : "StateAlert");
        _testStatus.Visibility = Visibility.Visible;
    }

    private void Warn(string text)
    {
        _error.Text = text;
        _error.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Names must be unique without regard to case. The entry passed as except is skipped, so an
    /// edit can keep its own name or change only its casing.
    /// </summary>
    private static bool NameTaken(IEnumerable<WhatsAppContact> list, string name, WhatsAppContact except) =>
        list.Any(c => c != except && c.Nome.Equals(name, StringComparison.CurrentCultureIgnoreCase));

    private void Add()
    {
        var contact = ContactDialog.Ask(Owner);
        if (contact == null)
        {
            return;
        }
        Change(list =>
        {
            // The duplicate message stays visible until the next successful Try hides it.
            if (NameTaken(list, contact.Nome, null))
            {
                Warn("Já existe " + contact.Nome + " na lista. Edite o que está lá.");
                return false;
            }
            list.Add(contact);
            return true;
        }, contact.Nome);
    }

    private void Edit()
    {
        if (_list.SelectedItem is not WhatsAppContact old)
        {
            return;
        }
        var contact = ContactDialog.Ask(Owner, old);
        if (contact == null)
        {
            return;
        }
        Change(list =>
        {
            // The old entry is found by name in the list just reloaded from the file. If it has
            // disappeared meanwhile, the edited contact is appended instead.
            var index = list.FindIndex(x => x.Nome.Equals(old.Nome, StringComparison.CurrentCultureIgnoreCase));
            // Renaming "Ana" to "ANA" excludes the matching entry, so there is no conflict and it
            // is replaced in place.
            if (NameTaken(list, contact.Nome, index >= 0 ? list[index] : null))
            {
                Warn("Já existe " + contact.Nome + " na lista.");
                return false;
            }
            if (index >= 0)
            {
                list[index] = contact;
            }
            else
            {
                list.Add(contact);
            }
            return true;
        }, contact.Nome);
    }

    private void Remove()
    {
        if (_list.SelectedItem is not WhatsAppContact selected)
        {
            return;
        }
        if (!Dialogs.Confirm(Owner, "Remover do WhatsApp", "Tirar " + selected.Nome + " da lista? As sessões deixam de poder mandar mensagem para esse contato.", "Remover"))
        {
            return;
        }
        // Removes every entry whose name matches without regard to case. If none matched, for
        // example because the file changed meanwhile, it returns false and nothing is saved.
        Change(list => list.RemoveAll(x => x.Nome.Equals(selected.Nome, StringComparison.CurrentCultureIgnoreCase)) > 0, null);
    }
}
