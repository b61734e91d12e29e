/*
 * Runs the tray flyout that lists the web pages published by running Docker containers and lets
 * the user open, copy, restart or customize them. Prepare creates the window handle, hooks WndProc
 * and registers Ctrl+Alt+B, whose hotkey message calls Toggle. While the flyout is shown, a
 * four-second timer calls Refresh. Refresh passes the stored customizations to Docker.Read,
 * renders the Snapshot and raises Updated. Menu actions and the edit page write App.Store and then
 * refresh again. The edit page pauses polling until it closes, and a transient status message
 * gives way to container counts after five seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using PowerClaude;

namespace Cais;

public partial class Flyout : Window
{
    /// <summary>
    /// Zero until Prepare runs; WndProc and SetForegroundWindow both depend on it.
    /// </summary>
    public IntPtr Handle { get; private set; }
    /// <summary>
    /// Holds the result of RegisterHotKey; Settings_Click picks its menu text from it.
    /// </summary>
    public bool HotkeyRegistered { get; private set; }

    /// <summary>
    /// Passed to RegisterHotKey and matched against wParam in WndProc.
    /// </summary>
    const int HotkeyId = 1;
    /// <summary>
    /// ModNoRepeat keeps a held key combination from producing repeated hotkey messages.
    /// </summary>
    const uint ModAlt = 0x0001, ModControl = 0x0002, ModNoRepeat = 0x4000;
    const uint VkB = 0x42;

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Toggle compares against this to ignore a reopen within 400 ms of hiding.
    /// </summary>
    DateTime _hiddenAt;
    /// <summary>
    /// Reentrancy guard: a Refresh that starts while another is still awaiting returns at once
    /// instead of queuing.
    /// </summary>
    bool _refreshing;
    /// <summary>
    /// The site shown on the edit page, or null; save and reset do nothing while it is null.
    /// </summary>
    Site _editing;
    internal Snapshot Last { get; private set; }
    internal event Action<Snapshot> Updated;
    readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Works as a one-shot: Status restarts it, and its tick stops it and restores the counts.
    /// </summary>
    readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Signature of the last rows bound to the list; Render rebuilds only when it differs.
    /// </summary>
    string _shown;

    public Flyout()
    {
        InitializeComponent();
        // Overlapping ticks are dropped by the _refreshing guard rather than stacking up.
        _poll.Tick += async (_, _) => await Refresh();
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            ShowCounts();
        };
        // Quando o conteúdo muda de altura, a janela se recoloca colada na bandeja.
        SizeChanged += (_, _) => Anchor();
        // Sombra sob as páginas, aplicada no código.
        FarolLook.Shadow(ShadowStack);
    }

    public void Prepare()
    {
        // EnsureHandle creates the HWND without showing the window, so the hook and hotkey work
        // while the flyout is hidden.
        Handle = new WindowInteropHelper(this).EnsureHandle();
        HwndSource.FromHwnd(Handle).AddHook(WndProc);
        HotkeyRegistered = RegisterHotKey(Handle, HotkeyId, ModControl | ModAlt | ModNoRepeat, VkB);
        // The first refresh fills Last and raises Updated before the flyout is ever opened.
        _ = Refresh();
    }

    /// <summary>
    /// Falls back to gray when the key is missing or does not hold a Brush.
    /// </summary>
    Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    // --- janela -------------------------------------------------------------

    public void Toggle()
    {
        if (IsVisible) HideFlyout();
        // O clique que fechou por ser fora converte em Toggle de novo; impede reabrir.
        else if ((DateTime.Now - _hiddenAt).TotalMilliseconds > 400) ShowFlyout();
    }

    public async void ShowFlyout()
    {
        FarolLook.Follow(Application.Current);
        ShowPage(ListPage);
        // Measuring before placement lets PlacePanel size the window to the content height,
        // without the vertical margins, before Show.
        Root.Measure(new Size(Width, MaxHeight));
        FarolDock.PlacePanel(this, Root, Glass, DockAnchor, Root.DesiredSize.Height - Root.Margin.Top - Root.Margin.Bottom, sizeWindow: true);
        FarolDock.Enter(Root, Slide, DockAnchor);
        Show();
        Anchor();
        // Activate can fail for a window that is not in the foreground, so the handle is pushed
        // forward directly.
        if (!Activate()) SetForegroundWindow(Handle);
        List.Focus();
        _poll.Start();
        await Refresh();
        // Runs after the awaited refresh so the focus lands on freshly bound rows.
        FocusFirst();
    }

    void HideFlyout()
    {
        // Stops polling first, so a hidden flyout never queries Docker.
        _poll.Stop();
        // A janela não fecha: só esconde, e some de golpe.
        Hide();
        _hiddenAt = DateTime.Now;
    }

    // Vertical da âncora, ver FarolDock.Anchor.
    internal FarolDock.Anchor DockAnchor { get; set; }

    // Recoloca a janela quando o conteúdo muda de altura, sem reanimar nada.
    void Anchor()
    {
        // Uses the laid-out ActualHeight instead of measuring again as ShowFlyout does, and does
        // nothing while hidden.
        if (IsVisible)
            FarolDock.PlacePanel(this, Root, Glass, DockAnchor, Root.ActualHeight, sizeWindow: false);
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Losing activation to any other window hides the flyout, so it behaves like a transient
        // popup.
        if (IsVisible) HideFlyout();
    }

    // --- dados --------------------------------------------------------------

    public async Task Refresh()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // If Docker.Read throws, the finally still clears the guard, and Last keeps the
            // previous snapshot.
            var snap = await Docker.Read(App.Store.Read());
            Last = snap;
            Render(snap);
            Updated?.Invoke(snap);
        }
        finally { _refreshing = false; }
    }

    void Render(Snapshot snap)
    {
        // A null Sites list is rendered as an empty list; the branches below tell null apart from
        // empty.
        var rows = (snap.Sites ?? new()).Select(ToRow).ToList();

        // Reconstruir a lista fecha um menu de ação aberto e perde a rolagem; só
        // reconstrói quando o conteúdo de fato mudou.
        var sig = string.Join("\n", rows.Select(r => $"{r.Site.Key}|{r.Name}|{r.Sub}|{r.Tip}|{string.Join(",", r.Others.Select(o => o.Label))}")) + Application.Current.ThemeMode.Value;
        // The theme mode is part of the signature, so a theme switch rebuilds the rows with the
        // new brushes even when no site changed.
        if (sig != _shown)
        {
            _shown = sig;
            // The new Row objects are new instances, so the selection is carried over by site key;
            // a key that disappeared leaves nothing selected.
            var selected = (List.SelectedItem as Row)?.Site.Key;
            List.ItemsSource = rows;
            List.SelectedItem = rows.FirstOrDefault(r => r.Site.Key == selected);
        }

        var empty = rows.Count == 0;
        List.Visibility = ListCard.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;

        // Checked before the empty case because null Sites also yields zero rows.
        if (snap.Sites == null)
        {
            EmptyGlyph.Text = "\uE7BA";
            EmptyTitle.Text = "O Docker não está rodando";
            EmptyText.Text = "Abra o Docker Desktop. As páginas aparecem aqui assim que os containers subirem.";
            // The action button appears only when the Docker Desktop executable can be found.
            EmptyAction.Visibility = Launcher.DockerDesktop() == null ? Visibility.Collapsed : Visibility.Visible;
        }
        else if (empty)
        {
            EmptyGlyph.Text = "\uE774";
            EmptyTitle.Text = "Nenhuma página no ar";
            // Zero rows with Running above zero means containers exist but none publishes a web
            // port.
            EmptyText.Text = snap.Running == 0
                ? "Nenhum container rodando agora."
                : "Os containers rodando não publicam nenhuma porta web.";
            EmptyAction.Visibility = Visibility.Collapsed;
        }

        // Blank both for null and for empty Sites; three sites give "3 páginas".
        CountText.Text = snap.Sites is { Count: > 0 } s ? (s.Count == 1 ? "1 página" : $"{s.Count} páginas") : "";
        // While a transient message is pending, the counts wait for the timer tick.
        if (!_statusTimer.IsEnabled) ShowCounts();
    }

    Row ToRow(Site s)
    {
        // Any health other than unhealthy or starting, including null, gets the success dot and no
        // note.
        var (dot, note) = s.Health switch
        {
            "unhealthy" => ("SystemFillColorCriticalBrush", " · com problema"),
            "starting" => ("SystemFillColorCautionBrush", " · iniciando"),
            _ => ("SystemFillColorSuccessBrush", ""),
        };
        // Null, blank or "/" gives an empty path; otherwise exactly one leading slash remains: "
        // app/x " becomes "/app/x", and "//app" becomes "/app".
        var path = string.IsNullOrWhiteSpace(s.Path) || s.Path.Trim() == "/" ? "" : "/" + s.Path.Trim().TrimStart('/');
        // Others holds a chip for every web port after the first in Webs.
        return new()
        {
            Site = s,
            Dot = Res(dot),
            Sub = s.Main.Address + path + note,
            Tip = $"Abrir {s.Url()}\nContainer {s.Container} · {s.Status}",
            Others = s.Webs.Skip(1).Select(w => new PortChip(s, w)).ToList(),
        };
    }

    void ShowCounts()
    {
        StatusText.Foreground = Res("TextFillColorSecondaryBrush");
        // Blank before any snapshot exists or when Docker was unreachable.
        StatusText.Text = Last?.Sites == null ? "" : Last.Running switch
        {
            0 => "Nenhum container rodando",
            1 => "1 container rodando",
            var n => $"{n} containers rodando",
        };
    }

    public void Status(string message, bool isError = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = Res(isError ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        // Stop then Start restarts the countdown, so the latest message always gets the full five
        // seconds.
        _statusTimer.Stop();
        _statusTimer.Start();
    }

    void FocusFirst()
    {
        // Does nothing while editing, while hidden or when the list is empty.
        if (List.Items.Count == 0 || !IsVisible || ListPage.Visibility != Visibility.Visible) return;
        List.SelectedItem ??= List.Items[0];
        // Forcing layout generates item containers, so ContainerFromItem can find the newly bound
        // row.
        List.UpdateLayout();
        (List.ItemContainerGenerator.ContainerFromItem(List.SelectedItem) as ListBoxItem)?.Focus();
    }

    // --- ações --------------------------------------------------------------

    public void Open(Site site, Web web = null)
    {
        // The flyout hides only after Browse succeeds; the two caught failures stay visible as
        // status, and any other exception propagates.
        try { Launcher.Browse(site.Url(web)); HideFlyout(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        { Status("Não consegui abrir o navegador: " + ex.Message, true); }
    }

    void List_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element toward the list. A click inside any button stops the
        // walk so that button's own handler acts; otherwise the first ListBoxItem reached opens
        // its site.
        for (var d = e.OriginalSource as DependencyObject; d != null && d != List; d = UpParent(d))
        {
            if (d is ButtonBase) return;
            if (d is ListBoxItem { DataContext: Row row }) { Open(row.Site); e.Handled = true; return; }
        }
    }

    static DependencyObject UpParent(DependencyObject d)
        => d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && List.SelectedItem is Row row) { Open(row.Site); e.Handled = true; return; }
        // The menu key anchors the menu to the selected row's container; if that container has not
        // been generated, nothing happens.
        if (e.Key == Key.Apps && List.SelectedItem is Row r
            && List.ItemContainerGenerator.ContainerFromItem(r) is UIElement el) { ShowMore(r, el); e.Handled = true; }
    }

    void Port_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose Tag is not a PortChip are ignored.
        if (((FrameworkElement)sender).Tag is PortChip c) Open(c.Site, c.Web);
    }

    void More_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is Row row) ShowMore(row, (UIElement)sender);
    }

    /// <summary>
    /// Builds a new menu on each call and selects the row first. Some entries depend on the site:
    /// the network copy appears only when a web accepts the network, and the project folder only
    /// when WorkingDir exists on disk.
    /// </summary>
    void ShowMore(Row row, UIElement at)
    {
        var s = row.Site;
        List.SelectedItem = row;
        var m = new ContextMenu { PlacementTarget = at, Placement = PlacementMode.Bottom };
        m.Items.Add(Item("Copiar endereço", "\uE8C8", () => Copy(s.Url(), "Endereço copiado.")));
        var net = s.Webs.FirstOrDefault(w => w.OnNetwork);
        if (net != null)
            m.Items.Add(Item($"Copiar endereço da rede (:{net.Port})", "\uE701", () =>
            {
                var ip = Launcher.LanIp();
                // LanIp returning null is reported as an error instead of copying a partial
                // address.
                if (ip != null) Copy(net.Url(s.Path, ip), $"Copiado: {ip}:{net.Port}");
                else Status("Não achei o IP deste PC na rede.", true);
            }));
        m.Items.Add(new Separator());
        var dir = s.WorkingDir;
        if (dir != null && Directory.Exists(dir))
            m.Items.Add(Item("Abrir pasta do projeto", "\uE838", () => Launcher.Explorer(dir)));
        m.Items.Add(Item("Ver logs", "\uE9D9", () =>
        {
            try { Launcher.Logs(s.Container); HideFlyout(); }
            catch (Win32Exception ex) { Status("Não consegui abrir o Windows Terminal: " + ex.Message, true); }
        }));
        m.Items.Add(Item("Reiniciar container", "\uE72C", async () =>
        {
            Status($"Reiniciando {s.Container}…");
            // The list refreshes whether or not the restart succeeded, and a failure marks the
            // status as an error.
            var ok = await Docker.Restart(s.Id);
            Status(ok ? $"{s.Container} reiniciado." : $"Não consegui reiniciar {s.Container}.", !ok);
            await Refresh();
        }));
        m.Items.Add(new Separator());
        m.Items.Add(Item("Personalizar…", "\uE70F", () => OpenEdit(s)));
        m.IsOpen = true;
    }

    MenuItem Item(string header, string glyph, Action act)
    {
        var i = new MenuItem
        {
            Header = header,
            Icon = new TextBlock { Text = glyph, FontFamily = (FontFamily)FindResource("Icons") },
        };
        i.Click += (_, _) => act();
        return i;
    }

    void Copy(string text, string message)
    {
        // Clipboard.SetText throws COMException when another process holds the clipboard open.
        try { Clipboard.SetText(text); Status(message); }
        catch (COMException) { Status("A área de transferência está ocupada. Tente de novo.", true); }
    }

    void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    void Settings_Click(object sender, RoutedEventArgs e)
    {
        var m = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = PlacementMode.Top };
        var auto = new MenuItem { Header = "Iniciar com o Windows", IsCheckable = true, IsChecked = App.Autostart };
        // IsCheckable has already flipped IsChecked when Click fires, so the new state is written
        // through.
        auto.Click += (_, _) => App.Autostart = auto.IsChecked;
        m.Items.Add(auto);
        // A disabled item that only reports whether the hotkey registration worked.
        m.Items.Add(new MenuItem { Header = HotkeyRegistered ? "Atalho: Ctrl+Alt+B" : "Ctrl+Alt+B está em uso por outro programa", IsEnabled = false });
        if (Launcher.DockerDesktop() != null)
        {
            var dd = new MenuItem { Header = "Abrir o Docker Desktop" };
            dd.Click += DockerDesktop_Click;
            m.Items.Add(dd);
        }
        m.Items.Add(new Separator());
        var quit = new MenuItem { Header = "Sair do Cais" };
        quit.Click += (_, _) => ((App)Application.Current).Quit();
        m.Items.Add(quit);
        m.IsOpen = true;
    }

    void DockerDesktop_Click(object sender, RoutedEventArgs e)
    {
        // Looks up the executable again at click time and returns silently if it is gone.
        var exe = Launcher.DockerDesktop();
        if (exe == null) return;
        try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); Status("Abrindo o Docker Desktop…"); }
        catch (Win32Exception ex) { Status(ex.Message, true); }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Handled in the preview phase so F5 works whichever control has focus.
        if (e.Key == Key.F5) { Refresh(); e.Handled = true; return; }
        // Esc volta da personalização; fora dela, esconde a janela.
        if (e.Key == Key.Escape)
        {
            if (EditPage.Visibility == Visibility.Visible) CloseEdit();
            else HideFlyout();
            e.Handled = true;
        }
    }

    // --- personalização -----------------------------------------------------

    void ShowPage(Grid page)
    {
        // Only ListPage and EditPage are managed; any other Grid collapses both of them.
        ListPage.Visibility = page == ListPage ? Visibility.Visible : Visibility.Collapsed;
        EditPage.Visibility = page == EditPage ? Visibility.Visible : Visibility.Collapsed;
    }

    void OpenEdit(Site s)
    {
        _editing = s;
        // Polling stays off until CloseEdit restarts it.
        _poll.Stop();
        // c stays null for a site with no customization, so the boxes start blank.
        App.Store.Read().Sites.TryGetValue(s.Key, out var c);
        // Um projeto inteiro não tem uma porta só: o nome vale pra ele todo.
        EditContainer.Text = s.Project == null ? $"Container {s.Container}" : $"Compose {s.Key}";
        NameBox.Text = c?.Name ?? "";
        NameHint.Text = $"Em branco usa “{s.DefaultName}”.";
        PathBox.Text = c?.Path ?? "";
        PortBox.ItemsSource = s.Webs.OrderBy(w => w.Port)
            .Select(w => new ComboBoxItem { Content = w.Address + "  ·  " + (w.OnNetwork ? "aceita a rede" : "só este PC"), Tag = w.Port })
            .ToList();
        // First expects s.Main.Port to be among the ports in s.Webs.
        PortBox.SelectedItem = PortBox.Items.Cast<ComboBoxItem>().First(i => (int)i.Tag! == s.Main.Port);
        // With a single port there is nothing to choose, so the box is disabled.
        PortBox.IsEnabled = s.Webs.Count > 1;
        ShowPage(EditPage);
        NameBox.Focus();
    }

    void CloseEdit()
    {
        _editing = null;
        ShowPage(ListPage);
        _poll.Start();
        FocusFirst();
    }

    void CloseEdit_Click(object sender, RoutedEventArgs e) => CloseEdit();

    async void SaveEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is not { } s) return;
        // Null when nothing is selected, and that is stored as no custom port.
        var port = (PortBox.SelectedItem as ComboBoxItem)?.Tag as int?;
        var name = NullIfBlank(NameBox.Text);
        var path = NullIfBlank(PathBox.Text);
        // Escolher a porta padrão (a menor) não vira personalização nenhuma.
        var custom = new Custom(name, path, port == s.Webs.Min(w => w.Port) ? null : port);
        // An all-null Custom removes the entry instead of storing an empty one. With webs 3000 and
        // 8080, blank fields and 3000 chosen, the port becomes null and the key is removed;
        // choosing 8080 stores Port 8080.
        App.Store.Update(c =>
        {
            if (custom is { Name: null, Path: null, Port: null }) c.Sites.Remove(s.Key);
            else c.Sites[s.Key] = custom;
        });
        // Returns to the list and restarts polling before the refresh shows the saved result.
        CloseEdit();
        await Refresh();
        Status("Personalização salva.");
    }

    async void ResetEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is not { } s) return;
        // Removes the whole entry, whatever the boxes currently hold.
        App.Store.Update(c => c.Sites.Remove(s.Key));
        CloseEdit();
        await Refresh();
        Status($"“{s.DefaultName}” voltou ao padrão.");
    }

    // --- hotkey -------------------------------------------------------------

    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // 0x0312 = WM_HOTKEY
        if (msg == 0x0312 && (int)wParam == HotkeyId) { Toggle(); handled = true; }
        // Other messages leave handled false and pass on to default processing.
        return IntPtr.Zero;
    }
}
