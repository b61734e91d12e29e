using System.IO;
using System.Windows;
using System.Windows.Controls;
using Estaleiro.Core.Accounts;
using Estaleiro.Core.State;
using Estaleiro.Sessions;
using Estaleiro.Shell;
using Estaleiro.Sidebar;

namespace Estaleiro.Settings;

/// <summary>
/// Contas: a padrão primeiro, depois as cadastradas, com o uso de cada uma, a ordem, o perfil e a
/// política da organização; por último os limites da rotação. O rodapé da janela relê tudo quando
/// as configurações fecham; o perfil vale no próximo lançamento, que regrava o <c>--settings</c>.
/// </summary>
public sealed class AccountsPanel : StackPanel
{
    private readonly SessionManager _sessions;
    private readonly MainWindow _main;
    private readonly StackPanel _rows = new();
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };

    /// <summary>
    /// Each read goes through the session manager's store, so it always sees the latest saved
    /// settings.
    /// </summary>
    private JsonStore<AppSettings> Settings => _sessions.Settings;

    public AccountsPanel(SessionManager sessions, MainWindow main)
    {
        _sessions = sessions;
        _main = main;
        _error.SetResourceReference(TextBlock.ForegroundProperty, "StateAlert");
        _error.Margin = new Thickness(0, 0, 0, 8);
        var add = SettingsUi.Button("Adicionar conta…", Add, primary: true);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 0, 0, 12);
        Children.Add(add);
        Children.Add(_error);
        Children.Add(_rows);

        var limits = Settings.Read().Limites;
        // Each limit saves on its own, clamped to 50–100 by Number.
        var five = Number(limits.FiveHourPct, v => Settings.Update(s => s.Limites.FiveHourPct = v));
        var week = Number(limits.WeekPct, v => Settings.Update(s => s.Limites.WeekPct = v));
        var body = new StackPanel();
        body.Children.Add(SettingsUi.Row(new TextBlock { Text = "Janela de 5 horas (%)", Width = 180, VerticalAlignment = VerticalAlignment.Center }, five));
        var weekRow = SettingsUi.Row(new TextBlock { Text = "Semana (%)", Width = 180, VerticalAlignment = VerticalAlignment.Center }, week);
        weekRow.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(weekRow);
        Children.Add(SettingsUi.Group("Limites de rotação"));
        Children.Add(SettingsUi.CardWith("\uE8AB", "Quando trocar de conta",
            "Uma sessão nova vai para a próxima conta quando a atual passa destes usos (de 50 a 100).", body));
        Fill();
    }

    private void Fill()
    {
        _rows.Children.Clear();
        var accounts = _sessions.Accounts;
        var active = accounts.Active.Nome;
        var now = DateTimeOffset.Now;
        var all = accounts.Accounts;
        // The order buttons index only the non-default accounts; the default always stays first.
        // With three accounts, the first gets only Descer and the last only Subir.
        var normal = all.Where(a => !a.IsDefault).ToList();
        foreach (var a in all)
        {
            var body = new StackPanel();
            // IsChecked is set before the Checked handler is attached, so building the list saves
            // nothing. A deactivated account can't be picked for new sessions.
            var current = new RadioButton
            {
                Content = "Sessões novas", GroupName = "ContaAtiva", IsEnabled = a.Ativa,
                IsChecked = string.Equals(a.Nome, active, StringComparison.OrdinalIgnoreCase),
            };
            var name = a.Nome;
            current.Checked += (_, _) => Settings.Update(s => s.ContaAtiva = name);
            var u = accounts.Usage(a.Nome);
            var gauges = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 0, 0, 0) };
            foreach (var g in new[] { QuotaGauge.Of("5h", u?.FiveHour, now, false), QuotaGauge.Of("7d", u?.Week, now, true) })
                gauges.Children.Add(new TextBlock
                {
                    Text = $"{g.Label} {g.Pct} · {g.Left}", ToolTip = g.Tip, Margin = new Thickness(0, 0, 18, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            body.Children.Add(SettingsUi.Row(current, gauges));

            var buttons = new List<UIElement>();
            if (!a.IsDefault)
            {
                buttons.Add(SettingsUi.Button("Entrar de novo…", () => Login(a)));
                if (!a.Ativa) buttons.Add(SettingsUi.Button("Reativar", () => Reactivate(a)));
                int i = normal.FindIndex(x => x.Nome == a.Nome);
                if (i > 0) buttons.Add(SettingsUi.Button("Subir", () => Move(a.Nome, -1)));
                if (i < normal.Count - 1) buttons.Add(SettingsUi.Button("Descer", () => Move(a.Nome, +1)));
                buttons.Add(SettingsUi.Button("Remover…", () => Remove(a)));
            }
            var actions = SettingsUi.Row([.. buttons]);
            actions.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(actions);
            body.Children.Add(Profile(a));
            body.Children.Add(Policy(a));

            var sub = (a.IsDefault ? "A conta do claude no seu perfil (~\\.claude)" : a.Pasta) + (a.Ativa ? "" : " · desativada");
            _rows.Children.Add(SettingsUi.CardWith("\uE77B", a.Nome, sub, body));
        }
    }

    /// <summary>The profile switches and the two presets; each click is saved at once.</summary>
    private StackPanel Profile(Account a)
    {
        var p = a.Perfil;
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(new TextBlock { Text = "Perfil", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        (string Text, Func<AccountProfile, bool> Get, Action<AccountProfile, bool> Set)[] flags =
        [
            ("Skills do computador (~\\.claude\\skills)", x => x.SkillsLocais, (x, v) => x.SkillsLocais = v),
            ("Plugins do computador (~\\.claude\\plugins)", x => x.PluginsLocais, (x, v) => x.PluginsLocais = v),
            ("Skills da conta (da organização)", x => x.SkillsDaConta, (x, v) => x.SkillsDaConta = v),
            ("Plugins da conta (da organização)", x => x.PluginsDaConta, (x, v) => x.PluginsDaConta = v),
            ("Conectores da conta", x => x.Conectores, (x, v) => x.Conectores = v),
        ];
        foreach (var (text, get, set) in flags)
        {
            var box = new CheckBox { Content = text, IsChecked = get(p), Margin = new Thickness(0, 2, 0, 2) };
            // Click fires only on user action. Each save changes the stored entry, not the Account
            // object in hand.
            box.Click += (_, _) => { var on = box.IsChecked == true; SaveProfile(a, x => set(x, on)); };
            panel.Children.Add(box);
        }
        var presets = SettingsUi.Row(
            SettingsUi.Button("Pessoal", () => { SaveProfile(a, x => Copy(AccountProfile.Pessoal(), x)); Fill(); }),
            SettingsUi.Button("Compartilhada", () => { SaveProfile(a, x => Copy(AccountProfile.Compartilhada(), x)); Fill(); }));
        presets.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(presets);
        return panel;
    }

    private static void Copy(AccountProfile from, AccountProfile to)
    {
        to.SkillsLocais = from.SkillsLocais;
        to.PluginsLocais = from.PluginsLocais;
        to.SkillsDaConta = from.SkillsDaConta;
        to.PluginsDaConta = from.PluginsDaConta;
        to.Conectores = from.Conectores;
    }

    /// <summary>What the organization set for the account, read-only; nothing when it set nothing.</summary>
    private static UIElement Policy(Account a)
    {
        // The default account has no folder, so its policy is read from the profile's .claude
        // folder.
        var dir = a.Pasta ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
        var o = OrgPolicy.Read(dir);
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // With no policy, an empty panel still returns, so every card has the same children.
        if (o.IsEmpty) return panel;
        panel.Children.Add(new TextBlock { Text = "Política da organização", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        void Line(string label, IReadOnlyList<string> items)
        {
            if (items.Count > 0) panel.Children.Add(SettingsUi.Muted(label + ": " + string.Join(", ", items), 12));
        }
        Line("Plugins obrigatórios", o.RequiredPlugins);
        Line("Plugins da conta", o.AccountPlugins);
        Line("Skills da conta", o.AccountSkills);
        Line("Restrições", o.Restrictions);
        if (o.MonitoringNotice is { } notice) panel.Children.Add(SettingsUi.Muted(notice, 12));
        return panel;
    }

    /// <summary>
    /// The saved entry of <paramref name="a"/>, null when it is gone. The default is kept as an entry
    /// with no folder, which <see cref="AppSettings.AllAccounts"/> reads its profile and state from.
    /// </summary>
    private static Account? Entry(AppSettings s, Account a)
    {
        // A removed account returns null, and SaveProfile then changes nothing.
        if (!a.IsDefault)
            return s.Contas.FirstOrDefault(c => !c.IsDefault && string.Equals(c.Nome, a.Nome, StringComparison.OrdinalIgnoreCase));
        // The default is matched by its flag or by the name "padrão". If it is missing, it is
        // created at the front inside the Update, so the change is saved with it.
        var entry = s.Contas.FirstOrDefault(c => c.IsDefault || string.Equals(c.Nome, "padrão", StringComparison.OrdinalIgnoreCase));
        if (entry is null) s.Contas.Insert(0, entry = Account.Default());
        return entry;
    }

    private void SaveProfile(Account a, Action<AccountProfile> change) =>
        Settings.Update(s => { if (Entry(s, a) is { } e) change(e.Perfil); });

    private void Add()
    {
        // A null result means the prompt was cancelled, so no error shows. An empty name gets the
        // error instead.
        var typed = Prompt.Ask(Window.GetWindow(this), "Nova conta", "Nome", "")?.Trim();
        if (typed is null) return;
        if (typed.Length == 0) { ShowError("A conta precisa de um nome."); return; }
        // Names are compared case-insensitively and include the default's name.
        if (_sessions.Accounts.Accounts.Any(x => string.Equals(x.Nome, typed, StringComparison.OrdinalIgnoreCase)))
        {
            ShowError($"Já existe uma conta chamada {typed}.");
            return;
        }
        // Trailing separators are trimmed so GetFileName returns the folder's own name rather than
        // an empty string.
        var taken = Settings.Read().Contas.Where(c => c.Pasta is not null).Select(c => Path.GetFileName(c.Pasta!.TrimEnd('\\', '/')));
        var a = new Account { Nome = typed, Pasta = Path.Combine(AccountFolders.Root, AccountFolders.FolderName(typed, taken)) };
        // Saved before the login opens: the launch finds the account by its name.
        Settings.Update(s => s.Contas.Add(a));
        // The error is cleared only once the account has been added.
        _error.Visibility = Visibility.Collapsed;
        Fill();
        Login(a);
    }

    private void Login(Account a) => _main.SelectSession(_sessions.OpenLogin(a).SessionId);

    /// <summary>The account is usable again, under the identity it holds now.</summary>
    private void Reactivate(Account a)
    {
        var uuid = ClaudeJson.Identity(ClaudeJson.PathFor(a))?.AccountUuid;
        Settings.Update(s => { if (Entry(s, a) is { } e) AccountIdentities.Reactivate(e, uuid); });
        Fill();
    }

    private void Move(string name, int step)
    {
        Settings.Update(s =>
        {
            int i = s.Contas.Where(c => !c.IsDefault).ToList().FindIndex(c => string.Equals(c.Nome, name, StringComparison.OrdinalIgnoreCase));
            s.Contas = AccountOrder.MoveTo(s.Contas, name, i + step);
        });
        Fill();
    }

    /// <summary>The account leaves the list; its folder stays on disk, and tabs on it move at their next launch.</summary>
    private void Remove(Account a)
    {
        if (!Dialogs.Confirm(Window.GetWindow(this), "Remover conta",
                $"Remover a conta {a.Nome}? A pasta dela fica no disco; as abas nela passam para outra conta ao reabrir.", "Remover"))
            return;
        // The !IsDefault test keeps the default out of reach even if its name matches.
        Settings.Update(s => s.Contas.RemoveAll(c => !c.IsDefault && string.Equals(c.Nome, a.Nome, StringComparison.OrdinalIgnoreCase)));
        Fill();
    }

    private void ShowError(string text)
    {
        _error.Text = text;
        _error.Visibility = Visibility.Visible;
    }

    /// <summary>A box for a whole percentage from 50 to 100, saved when it loses focus.</summary>
    private static TextBox Number(double value, Action<double> save)
    {
        var box = new TextBox { Text = value.ToString("0"), Width = 64 };
        // value is captured and updated, so a bad entry goes back to the last valid number. "abc"
        // restores it, "30" becomes 50, and "120" becomes 100.
        box.LostFocus += (_, _) =>
        {
            if (!int.TryParse(box.Text, out var v)) { box.Text = value.ToString("0"); return; }
            value = Math.Clamp(v, 50, 100);
            box.Text = value.ToString("0");
            save(value);
        };
        return box;
    }
}
