using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PowerClaude;

namespace Doca;

public partial class Flyout : Window
{
    private const int HotkeyId = 1;
    public IntPtr Handle { get; private set; }
    public bool HotkeyRegistered { get; private set; }

    // Estado de navegação.
    private string _cwd;                  // null = lista de locais
    private List<Item> _index;            // índice para a busca (feito sob demanda)
    private bool _dialogOpen;
    private DateTime _hiddenAt;           // anti-reabertura do clique no ícone da bandeja
    private string _editingPath;          // projeto em Comandos…
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    private int _loadVersion;             // invalida cargas antigas no caminho async
    private string _shown;                // assinatura de exibição atual: evita redesenhar a mesma lista
    internal FarolDock.Anchor DockAnchor { get; set; }

    public Flyout()
    {
        InitializeComponent();
        // A single tick hides the status and stops the timer until the next Status call.
        _statusTimer.Tick += (_, _) => { StatusText.Visibility = Visibility.Collapsed; _statusTimer.Stop(); };
        FarolLook.Shadow(ShadowStack);
    }

    /// <summary>Janela pronta (WndProc em vigor) e atalho global registrado antes do primeiro uso.</summary>
    public void Prepare()
    {
        Handle = new WindowInteropHelper(this).EnsureHandle();
        HwndSource.FromHwnd(Handle).AddHook(WndProc);
        // The return value is kept so Settings can say the shortcut is taken. ModNoRepeat keeps a
        // held key from toggling the panel over and over.
        HotkeyRegistered = RegisterHotKey(Handle, HotkeyId, ModControl | ModAlt | ModNoRepeat, VkSpace);
        Refresh();
    }

    // Pincéis resolvidos no tema ativo a cada chamada.
    private Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    // ----- janela --------------------------------------------------------

    public void Toggle()
    {
        // When the panel is visible this only hides it. The reopen guard applies to opening alone.
        if (IsVisible) { HideFlyout(); return; }
        // Anti-reabertura: o clique no ícone da bandeja tira o foco do painel (que se esconde)
        // antes de chegar aqui; dentro de 400 ms ele continua fechado.
        if ((DateTime.Now - _hiddenAt).TotalMilliseconds <= 400) return;
        ShowFlyout();
    }

    public void ShowFlyout()
    {
        FarolLook.Follow(Application.Current);
        // The height given excludes the root margins. With Height 500 and Margin 5 that is 490.
        FarolDock.PlacePanel(this, Root, Glass, DockAnchor, Height - Root.Margin.Top - Root.Margin.Bottom, !IsVisible);
        ShowPage(BrowsePage);
        Refresh();
        FarolDock.Enter(Root, Slide, DockAnchor);
        Show();
        // Activate can fail when the window is raised from the background, for example by the
        // hotkey. SetForegroundWindow is tried as a second attempt.
        if (!Activate()) SetForegroundWindow(Handle);
        Search.Focus();
        Search.SelectAll();
    }

    private void HideFlyout()
    {
        Hide();
        // The time of hiding feeds the 400 ms guard in Toggle.
        _hiddenAt = DateTime.Now;
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Seletor de pasta aberto roubaria o foco e fecharia a janela no meio da escolha.
        if (!_dialogOpen && IsVisible) HideFlyout();
    }

    // ----- dados: locais, pastas, busca ----------------------------------

    /// <summary>Relê o config e mostra o estado certo: lista de locais ou navegação atual.</summary>
    private void Refresh()
    {
        // Clearing the index forces the next search to rescan every root, so config changes show
        // up.
        _index = null;
        var cfg = App.Store.Read();
        var any = cfg.Roots.Count > 0;
        EmptyState.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        List.Visibility = ListCard.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // Drop back to the list of locations when the current folder was deleted or no longer sits
        // under any configured root.
        if (_cwd != null && (!Directory.Exists(_cwd) || RootOf(_cwd, cfg) == null)) _cwd = null;
        if (Search.Text.Length > 0) RunSearch(); else Load(_cwd);
    }

    /// <summary>Local raiz que contém o caminho (o mais específico; roots aninhados).</summary>
    private static string RootOf(string path, Config cfg) =>
        cfg.Roots.Where(r => path.Equals(r, StringComparison.OrdinalIgnoreCase)
                          || path.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
           .MaxBy(r => r.Length);

    /// <summary>
    /// Mostra uma pasta (ou a lista de locais, com path null): a leitura do disco roda em
    /// thread de pool para não travar o painel nem o atalho global. <paramref name="select"/>
    /// destaca e rola até o item já na primeira renderização, sem piscar.
    /// </summary>
    private async void Load(string path, string select = null)
    {
        _cwd = path;
        // Each load takes a fresh version number. An await that resumes after a newer Load or
        // RunSearch has started sees a different value and discards its rows.
        var version = ++_loadVersion;
        var cfg = App.Store.Read();
        List<Row> rows;
        if (path == null)
        {
            var (recent, roots) = await Task.Run(() => (Recent(cfg), cfg.Roots
                .Select(r => (r, Exists: Directory.Exists(r))).ToList()));
            // Stale result: a newer navigation or search already owns the list.
            if (version != _loadVersion) return;
            rows = HomeRows(recent, roots);
        }
        else
        {
            var items = await Task.Run(() => Scanner.SubDirs(path)
                .Select(d => Scanner.Item(new DirectoryInfo(d), cfg))
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList());
            // Same stale check for the folder branch. Without it a slow scan could overwrite a
            // folder the user has already left.
            if (version != _loadVersion) return;
            rows = items.Select(i => ToRow(i, i.IsProject ? StackText(i) : "")).ToList();
            // A header row shows the message, and the template hides its action buttons.
            if (rows.Count == 0) rows.Add(new Row { Name = "Esta pasta não tem subpastas", IsHeader = true });
        }
        // Redesenhar os DataTemplates derruba o scroll; mesmo conteúdo + tema = mesma
        // renderização. A chave inclui o tema porque os pincéis das linhas dependem dele.
        var sig = string.Join("\n", rows.Select(r => $"{r.Name}|{r.Path}|{r.Sub}|{r.Glyph}|"
            + $"{r.IsHeader}|{r.HasChildren}|{r.IsProject}|{r.CanRun}|{r.CanDebug}|"
            + $"{(r.Dot as SolidColorBrush)?.Color}"))
            + Application.Current.ThemeMode.Value;
        // A non-null select always forces a redraw, so the selection and scroll target get applied
        // even when the content is unchanged.
        if (sig != _shown || select != null)
        {
            _shown = sig;
            List.ItemsSource = rows;
            List.SelectedItem = select == null
                ? null : rows.FirstOrDefault(r => string.Equals(r.Path, select, StringComparison.OrdinalIgnoreCase));
            // With nothing selected this scrolls to the first row. On an empty list FirstOrDefault
            // gives null.
            List.ScrollIntoView(List.SelectedItem ?? rows.FirstOrDefault());
        }
        UpdateCrumbs(cfg);
    }

    private static readonly Dictionary<string, (string Name, Color Color)> Stacks = new()
    {
        ["dotnet"] = (".NET", Color.FromRgb(175, 82, 222)),
        ["flutter"] = ("Flutter", Color.FromRgb(10, 132, 255)),
        ["dart"] = ("Dart", Color.FromRgb(10, 132, 255)),
        ["node"] = ("Node", Color.FromRgb(40, 205, 65)),
        ["python"] = ("Python", Color.FromRgb(255, 196, 0)),
        ["platformio"] = ("PlatformIO", Color.FromRgb(255, 149, 0)),
        ["docker"] = ("Compose", Color.FromRgb(142, 142, 147)),
        ["git"] = ("Git", Color.FromRgb(142, 142, 147))
    };

    /// <summary>Os quatro recentes, com a última ação lançada em cada um.</summary>
    private static List<(Item Item, Launch Launch)> Recent(Config cfg) =>
        cfg.Out.Where(kv => Directory.Exists(kv.Key) && RootOf(kv.Key, cfg) != null)
            .OrderByDescending(kv => kv.Value.At).Take(4)
            .Select(kv => (Scanner.Item(new DirectoryInfo(kv.Key), cfg), kv.Value)).ToList();

    private List<Row> HomeRows(List<(Item Item, Launch Launch)> recent, List<(string Root, bool Exists)> roots)
    {
        var rows = new List<Row>();
        if (recent.Count > 0)
        {
            rows.Add(new Row { Name = "Recentes", IsHeader = true });
            foreach (var (i, l) in recent)
                rows.Add(ToRow(i, $"{Actions.Names.GetValueOrDefault(l.Action, l.Action)} · {When(l.At)}"));
        }
        rows.Add(new Row { Name = "Locais", IsHeader = true });
        foreach (var (r, exists) in roots)
            rows.Add(new Row
            {
                Name = Scanner.DisplayName(r), Path = r, IsRoot = true, HasChildren = exists,
                Glyph = "\uEDA2",     // ícone de local
                Sub = exists ? r : r + " (não encontrada)",
                GlyphBrush = Res("TextFillColorSecondaryBrush")
            });
        return rows;
    }

    private Row ToRow(Item i, string sub)
    {
        // The colour dot prefers the first stack that isn't git, and falls back to git only when
        // it's the only one.
        var stack = i.Stacks.FirstOrDefault(s => s != "git") ?? i.Stacks.FirstOrDefault();
        return new Row
        {
            Name = i.Name, Path = i.Path, Sub = sub, IsProject = i.IsProject, HasChildren = i.HasChildren,
            CanRun = i.Run != null, CanDebug = i.Debug != null,
            Glyph = "\uE8B7",     // ícone de pasta; a cor diferencia projeto de pasta comum
            GlyphBrush = Res(i.IsProject ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush"),
            Dot = stack != null && Stacks.TryGetValue(stack, out var st)
                ? new SolidColorBrush(st.Color) : null
        };
    }

    private static string StackText(Item i) =>
        string.Join(" · ", i.Stacks.Select(s => Stacks.TryGetValue(s, out var st) ? st.Name : s));

    /// <summary>
    /// Example: a launch today at 14:05 reads "hoje, 14:05", yesterday's reads "ontem, 14:05", and
    /// older ones show only the date.
    /// </summary>
    private static string When(DateTime at) =>
        at.Date == DateTime.Today ? $"hoje, {at:HH:mm}" :
        at.Date == DateTime.Today.AddDays(-1) ? $"ontem, {at:HH:mm}" : at.ToString("dd/MM/yyyy");

    private void UpdateCrumbs(Config cfg)
    {
        var searching = Search.Text.Length > 0;
        // Barra de navegação só dentro de um local e fora da busca.
        NavBar.Visibility = _cwd == null || searching ? Visibility.Collapsed : Visibility.Visible;
        if (_cwd == null) return;
        var root = RootOf(_cwd, cfg) ?? _cwd;
        var crumbs = new List<Crumb> { new("Início", null, FontWeights.Normal, Visibility.Collapsed) };
        var acc = root;
        crumbs.Add(new Crumb(Scanner.DisplayName(root), root, FontWeights.Normal, Visibility.Visible));
        // Example: root C:\dev and _cwd C:\dev\a\b give "\a\b", which yields crumbs "a" then "b".
        // Each crumb path is built by combining from the root.
        foreach (var part in _cwd[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            acc = Path.Combine(acc, part);
            crumbs.Add(new Crumb(part, acc, FontWeights.Normal, Visibility.Visible));
        }
        // Profundidade grande: descarta o meio e fica com os três últimos; o último em destaque.
        if (crumbs.Count > 4)
            crumbs = [crumbs[0], .. crumbs[^3..]];
        // Example: Início, dev, a, b, c (five entries) become Início, a, b, c. Início stays first
        // but is collapsed. Only the last crumb is made semibold, by copying the record with
        // `with`.
        crumbs[^1] = crumbs[^1] with { Weight = FontWeights.SemiBold };
        Crumbs.ItemsSource = crumbs;
    }

    private void GoUp()
    {
        if (_cwd == null) return;
        var cfg = App.Store.Read();
        var root = RootOf(_cwd, cfg);
        var came = _cwd;
        // At the root, or when the folder is outside every root, going up returns to the list of
        // locations. `came` is passed as select so the folder just left is highlighted.
        Load(root == null || _cwd.Equals(root, StringComparison.OrdinalIgnoreCase) ? null : Directory.GetParent(_cwd)!.FullName, came);
    }

    /// <summary>Busca projetos em todos os locais; o índice é varrido fora da UI.</summary>
    private async void RunSearch()
    {
        var q = Search.Text.Trim();
        SearchHint.Visibility = Search.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        if (q.Length == 0) { Load(_cwd); return; }
        var version = ++_loadVersion;
        var cfg = App.Store.Read();
        // The index is built at most once between Refreshes. Later keystrokes reuse it and only
        // filter.
        _index ??= await Task.Run(() =>
        {
            var all = new List<Item>();
            foreach (var root in cfg.Roots.Where(Directory.Exists))
            {
                var scan = Scanner.Scan(root, 0, cfg, isRoot: true);
                if (scan != null) Walk(scan);
            }
            return all;
            void Walk(Node n)
            {
                if (n.IsProject) all.Add(Scanner.Item(new DirectoryInfo(n.Path), cfg));
                n.Children.ForEach(Walk);
            }
        });
        if (version != _loadVersion) return;    // digitou de novo enquanto varria o índice
        // Rel starts with the root's display name, so a query can also match the location name. At
        // most 200 hits are shown.
        var hits = _index.Select(i => (Item: i, Rel: Rel(i.Path, cfg)))
            .Where(x => x.Rel.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                     || StackText(x.Item).Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .Take(200)
            .Select(x => (x.Item, Sub: (StackText(x.Item) + " · " + Path.GetDirectoryName(x.Rel)).TrimEnd(' ', '·'))).ToList();

        var list = hits.Select(x => ToRow(x.Item, x.Sub)).ToList();
        // The empty-result message also uses a header row, so ↓ or Enter in the search box finds
        // no target.
        if (list.Count == 0) list.Add(new Row { Name = $"Nenhum projeto com “{q}”", IsHeader = true });
        _shown = null;                          // a lista de busca é outra: redesenha na volta
        List.ItemsSource = list;
        UpdateCrumbs(cfg);
    }

    private static string Rel(string path, Config cfg)
    {
        var root = RootOf(path, cfg);
        return root == null ? path : Path.Combine(Scanner.DisplayName(root), path[root.Length..].TrimStart('\\'));
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => RunSearch();

    private void Search_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // ↓ ou Enter no campo de busca vai ao primeiro item da lista (ignora cabeçalhos).
        if (e.Key is Key.Down or Key.Enter
            && List.ItemsSource is List<Row> rows
            && rows.FirstOrDefault(r => !r.IsHeader) is { } first)
        {
            List.SelectedItem = first;
            (List.ItemContainerGenerator.ContainerFromItem(first) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
    }

    // ----- ações ---------------------------------------------------------

    private Row Selected => List.SelectedItem as Row;

    private void Launch(string action)
    {
        // Header rows and home rows without a path are ignored.
        if (Selected is not { Path: { } path } s) return;
        // Run and debug need a detected or overridden command. The message points the user to
        // Comandos.
        if ((action == "run" && !s.CanRun) || (action == "debug" && !s.CanDebug))
        {
            Status($"{s.Name} não tem comando de {Actions.Names[action].ToLowerInvariant()}. Defina um em Comandos.", true);
            return;
        }
        var error = Actions.Launch(App.Store, path, action);
        if (error != null) Status(error, true);
        else if (action != "explorer") HideFlyout();    // explorer é consulta: ficar aberto ajuda
    }

    private void Enter(Row row)
    {
        // Rows marked HasChildren = false are not entered, and that includes missing roots.
        if (row.Path is not { } path || !row.HasChildren) return;
        Search.Text = "";
        Load(path);
        List.Focus();
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        // Clicar no botão não seleciona a linha e a ação age sobre Selected: sem isto,
        // lançar num item clicado lançava o da seleção anterior.
        if (((Button)sender).DataContext is Row r) List.SelectedItem = r;
        Launch((string)((Button)sender).Tag);
    }

    private void Enter_Click(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).Tag is Row r) Enter(r);
    }

    /// <summary>Menu ⋯ da linha: abrir, mostrar no Explorer, copiar caminho e comandos.</summary>
    private void More_Click(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).Tag is not Row row || row.Path == null) return;
        List.SelectedItem = row;
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        MenuItem Item(string header, string glyph, Action act)
        {
            var m = new MenuItem { Header = header, Icon = new TextBlock { Text = glyph, FontFamily = (FontFamily)FindResource("Icons") } };
            m.Click += (_, _) => act();
            return m;
        }
        // Items are added conditionally, so the menu content depends on the row's flags.
        if (row.HasChildren) menu.Items.Add(Item("Abrir pasta", "\uE838", () => Enter(row)));
        menu.Items.Add(Item("Mostrar no Explorer", "\uEC50", () => Launch("explorer")));
        menu.Items.Add(Item("Copiar caminho", "\uE8C8", () => { Clipboard.SetText(row.Path); Status("Caminho copiado.", false); }));
        if (row.IsProject) menu.Items.Add(Item("Comandos…", "\uE756", () => OpenCommands(row.Path)));
        menu.IsOpen = true;
    }

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        // Any modifier is ignored, so shortcuts like Ctrl+C stay with the list.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        switch (e.Key)
        {
            // The when guard sends Enter or Right with no selection to default, leaving the key
            // unhandled.
            case Key.Enter or Key.Right when Selected is { } r:
                Enter(r); break;
            case Key.Back or Key.Left:
                GoUp(); break;
            case Key.C: Launch("claude"); break;
            case Key.A: Launch("antigravity"); break;
            case Key.R: Launch("run"); break;
            case Key.D: Launch("debug"); break;
            default: return;
        }
        e.Handled = true;
    }

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Duplo clique comum abre a linha (é uma janela de navegação); o botão já tem clique próprio.
        if (e.OriginalSource is FrameworkElement fe && fe.DataContext is Row r && e.OriginalSource is not Button)
            Enter(r);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoUp();

    private void Crumb_Click(object sender, RoutedEventArgs e) => Load((string)((Button)sender).Tag, _cwd);

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        if (BrowsePage.Visibility != Visibility.Visible) { ShowPage(BrowsePage); return; }   // fecha sem salvar
        if (Search.Text.Length > 0) { Search.Text = ""; return; }   // limpa a busca antes de fechar
        HideFlyout();
    }

    public void Status(string message, bool isError = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = Res(isError ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        StatusText.Visibility = Visibility.Visible;
        _statusTimer.Stop();
        // Stop then Start restarts the countdown, so each message stays six seconds from its own
        // display.
        _statusTimer.Start();
    }

    // ----- subpáginas ----------------------------------------------------

    private void ShowPage(Grid page)
    {
        foreach (var p in new[] { BrowsePage, CommandsPage, SettingsPage })
            p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseSubpage_Click(object sender, RoutedEventArgs e) { ShowPage(BrowsePage); List.Focus(); }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        AutostartBox.IsChecked = App.Autostart;
        HotkeyText.Text = HotkeyRegistered
            ? "Atalho global: Ctrl+Alt+Espaço abre e fecha este painel."
            : "O atalho Ctrl+Alt+Espaço já está em uso por outro programa; use o ícone da bandeja.";
        RootsList.ItemsSource = App.Store.Read().Roots
            .Select(r => new Row { Name = Scanner.DisplayName(r), Path = r, Sub = r }).ToList();
        ShowPage(SettingsPage);
    }

    private void Autostart_Click(object sender, RoutedEventArgs e) => App.Autostart = AutostartBox.IsChecked == true;

    private void RemoveRoot_Click(object sender, RoutedEventArgs e)
    {
        var path = (string)((Button)sender).Tag;
        App.Store.Update(c => c.Roots.RemoveAll(r => r.Equals(path, StringComparison.OrdinalIgnoreCase)));
        // When the removed root held the current folder, navigation returns home.
        if (_cwd != null && RootOf(_cwd, App.Store.Read()) == null) _cwd = null;
        Settings_Click(sender, e);
        Status($"Local “{Scanner.DisplayName(path)}” removido. A pasta continua no disco.");
    }

    private void Quit_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).Quit();

    // ----- Comandos… / + locais -------------------------------------------

    private static string NullIfBlank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Comandos da pasta: campo vazio fica com o detectado; os dois vazios apagam a entrada.
    /// </summary>
    private void OpenCommands(string path)
    {
        _editingPath = path;
        // ov stays null when the folder has no override, and the boxes then start empty.
        App.Store.Read().Overrides.TryGetValue(path, out var ov);
        var (run, debug) = Scanner.DetectedFor(path);
        CmdProject.Text = path;
        RunBox.Text = ov?.Run ?? "";
        DebugBox.Text = ov?.Debug ?? "";
        RunHint.Text = run == null ? "Nenhum comando detectado para esta stack." : $"Detectado: {run}";
        DebugHint.Text = debug == null ? "Nenhum comando detectado para esta stack." : $"Detectado: {debug}";
        ShowPage(CommandsPage);
        RunBox.Focus();
    }

    private void SaveCommands_Click(object sender, RoutedEventArgs e)
    {
        if (_editingPath is not { } path) return;
        App.Store.Update(c =>
        {
            var ov = new Override(NullIfBlank(RunBox.Text), NullIfBlank(DebugBox.Text));
            // Both fields blank removes the entry, so detection applies again. One blank keeps the
            // detected command for that field.
            if (ov.Run == null && ov.Debug == null) c.Overrides.Remove(path);
            else c.Overrides[path] = ov;
        });
        ShowPage(BrowsePage);
        // Reloads the current view and highlights the edited project.
        Load(_cwd, select: path);
        Status("Comandos salvos.");
    }

    /// <summary>
    /// Um ou vários locais (seleção múltipla na própria caixa de diálogo). Com um único
    /// local novo a navegação entra nele no mesmo gesto.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e) => AddLocal();

    /// <summary>Mesmo fluxo do “+ Local”, chamável de fora do painel.</summary>
    public void AddLocal()
    {
        // OpenFolderDialog é a caixa de diálogo nativa, com seleção múltipla.
        var dialog = new OpenFolderDialog
        {
            Title = "Escolha onde ficam seus projetos",
            Multiselect = true
        };
        // The flag spans the modal dialog so OnDeactivated doesn't hide the panel while the user
        // is choosing.
        _dialogOpen = true;
        var ok = dialog.ShowDialog(this) == true;
        _dialogOpen = false;
        // The panel is activated again after the dialog so focus comes back to it.
        Activate();
        if (!ok) return;
        // Entries that Normalize turns into null are dropped by OfType.
        var added = dialog.FolderNames.Select(Scanner.Normalize).OfType<string>().ToList();
        App.Store.Update(c =>
        { foreach (var p in added.Where(p => !c.Roots.Contains(p, StringComparer.OrdinalIgnoreCase))) c.Roots.Add(p); });
        if (SettingsPage.Visibility == Visibility.Visible) Settings_Click(this, new RoutedEventArgs());
        else
        {
            ShowPage(BrowsePage);
            Search.Text = "";
            Refresh();
            // Only a single new location is opened directly. With several, the list of locations
            // is shown.
            if (added.Count == 1) Load(added[0]);
        }
        // Any count other than one, zero included, uses the plural message.
        Status(added.Count == 1
            ? $"Local “{Scanner.DisplayName(added[0])}” adicionado."
            : $"{added.Count} locais adicionados.");
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // For WM_HOTKEY, wParam carries the id given to RegisterHotKey.
        if (msg == 0x0312 /* WM_HOTKEY */ && wParam == HotkeyId) { Toggle(); handled = true; }
        return IntPtr.Zero;
    }

    #region P/Invoke — user32

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Win32 MOD_* flags and the virtual-key code for Space, combined with | in RegisterHotKey.
    /// </summary>
    private const uint ModAlt = 0x0001, ModControl = 0x0002, ModNoRepeat = 0x4000, VkSpace = 0x20;

    #endregion
}
