using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Estaleiro.Sessions;
using Estaleiro.Shell;

namespace Estaleiro.Settings;

/// <summary>
/// Configurações do Estaleiro: uma página por grupo de preferências, no mesmo desenho da janela
/// de configurações do projeto. Cada página grava pelo store de <see cref="SessionManager.Settings"/>.
/// </summary>
public sealed class SettingsWindow : Window
{
    private readonly ListBox _nav = new()
    {
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        Margin = new Thickness(8, 0, 8, 8),
    };
    private readonly ContentControl _page = new();
    private readonly ScrollViewer _scroll;
    private readonly NavItem[] _items;
    // Each page is built on first selection and kept: the secrets, WhatsApp and personas pages hold state.
    private readonly Dictionary<NavItem, UIElement> _built = [];
    private PersonasPanel? _personas;

    public SettingsWindow(SessionManager sessions, MainWindow main)
    {
        Title = "Configurações";
        Owner = main;
        Width = 1000;
        Height = 700;
        MinWidth = 760;
        MinHeight = 480;
        var work = SystemParameters.WorkArea;
        if (Width > work.Width - 40) Width = work.Width - 40;
        if (Height > work.Height - 40) Height = work.Height - 40;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Glass.Dress(this);

        _items =
        [
            new("\uE713", "Geral", () => new GeneralPanel(sessions)),
            new("\uE8B7", "Projetos", () => new ProjectsPanel(sessions.Settings)),
            new("\uE790", "Aparência", () => new AppearancePanel(sessions)),
            new("\uE77B", "Contas", () => new AccountsPanel(sessions, main)),
            new("\uE749", "Impressoras", () => new PrintersPanel(sessions)),
            new("\uE72E", "Segredos", () => new SecretsPanel(sessions.Secrets)),
            new("\uE8BD", "WhatsApp", () => new WhatsAppPanel(sessions.WhatsApp, sessions.WhatsAppPage, sessions.Settings)),
            new("\uE716", "Personas", () => _personas = new PersonasPanel(sessions, main)),
            new("\uE774", "Navegador", () => new BrowserPanel(sessions.BrowserInfo())),
        ];

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new DockPanel();
        var header = new TextBlock
        {
            Text = Title, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(20, 18, 16, 16),
        };
        DockPanel.SetDock(header, Dock.Top);
        left.Children.Add(header);
        _nav.ItemContainerStyle = SettingsUi.NavItemStyle();
        _nav.ItemTemplate = SettingsUi.NavTemplate();
        _nav.ItemsSource = _items;
        _nav.SelectionChanged += (_, _) => Render();
        ScrollViewer.SetHorizontalScrollBarVisibility(_nav, ScrollBarVisibility.Disabled);
        left.Children.Add(_nav);
        grid.Children.Add(left);

        _page.MaxWidth = 860;
        _page.HorizontalAlignment = HorizontalAlignment.Stretch;
        _scroll = new ScrollViewer
        {
            Content = new Border { Child = _page, Padding = new Thickness(28, 20, 32, 28) },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Grid.SetColumn(_scroll, 1);
        grid.Children.Add(_scroll);
        Content = grid;

        Closed += (_, _) =>
        {
            main.ApplySettings();
            _personas?.Shutdown();
        };
        _nav.SelectedItem = _items[0];
    }

    /// <summary>Selects the page whose nav text is <paramref name="page"/> ("Contas"); an unknown name changes nothing.</summary>
    public void ShowPage(string page)
    {
        if (_items.FirstOrDefault(i => string.Equals(i.Text, page, StringComparison.OrdinalIgnoreCase)) is { } item)
            _nav.SelectedItem = item;
    }

    private void Render()
    {
        if (_nav.SelectedItem is not NavItem nav) return;
        if (!_built.TryGetValue(nav, out var page))
        {
            var stack = new StackPanel();
            stack.Children.Add(SettingsUi.PageTitle(nav.Text));
            stack.Children.Add(nav.Build());
            _built[nav] = page = stack;
        }
        _page.Content = page;
        _scroll.ScrollToTop();
    }

    /// <summary>One entry of the nav; the shared template binds <c>Glyph</c> and <c>Text</c>.</summary>
    private sealed record NavItem(string Glyph, string Text, Func<UIElement> Build);
}
