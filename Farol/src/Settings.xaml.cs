/*
 * Builds the settings window. It loads App.Config into the controls, then wires each control to
 * write its value back, save, and have the bar (when one was passed) reapply its behaviour or
 * widgets. A theme change saves and restarts the app. The Nav selection decides which tagged panel
 * in Pages is visible. The update box follows Updates.Current and Updates.CheckedAt, refreshed
 * through Updates.Changed until the window closes. Run wraps an async action: it shows a waiting
 * text, then the action's result or the error in the alert tone.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Farol;

/// <summary>
/// The Farol's settings window: theme, bar behaviour, autostart, installing the
/// Claudash status line and updates, one page at a time.
/// </summary>
public partial class Settings : Window
{
    public Settings(Bar? bar)
    {
        InitializeComponent();

        // Never taller than the screen, whatever the height hint says — so the window's
        // own content scrolls inside it when the machine is small.
        MaxHeight = SystemParameters.WorkArea.Height - 40;

        Logo.Source = Siblings.Frame(new Uri("pack://application:,,,/Farol.ico"), 72);
        Nav.SelectionChanged += (_, _) => ShowPage();
        // Setting the index after subscribing raises SelectionChanged, so the first page is shown
        // at once.
        Nav.SelectedIndex = 0;

        var c = App.Config;
        (c.Theme == "light" ? LightTheme : DarkTheme).IsChecked = true;
        AutoHide.IsChecked = c.AutoHide;
        Reserve.IsChecked = c.Reserve;
        Reserve.IsEnabled = !c.AutoHide;   // reserving a sliver nobody can reach is not an option
        Widgets.IsChecked = c.Widgets;
        Autostart.IsChecked = App.Autostart;

        // Handlers are attached only after the initial IsChecked values are set, so loading the
        // config triggers no save, restart or bar update.
        DarkTheme.Checked += (_, _) => Theme("dark");
        LightTheme.Checked += (_, _) => Theme("light");
        // Turning auto-hide on only disables Reserve; its stored value stays as it was.
        OnChange(AutoHide, on => { c.AutoHide = on; Reserve.IsEnabled = !on; App.Save(); bar?.ApplyBehavior(); });
        OnChange(Reserve, on => { c.Reserve = on; App.Save(); bar?.ApplyBehavior(); });
        OnChange(Widgets, on => { c.Widgets = on; App.Save(); bar?.ApplyWidgets(); });
        OnChange(Autostart, on => App.Autostart = on);

        Install.Click += async (_, _) => await Run(ActionStatus, async () =>
        {
            var (code, output) = await Claudash.Compose(
                "run", "--rm", "claudash", "node", "install/install.mjs", "--curl", "--windows");
            return code == 0
                ? "Pronto. Reinicie as CLIs do Claude Code que já estavam abertas."
                : $"Não deu: {Last(output)}";
        });

        UpdateBox.Visibility = Updates.Available ? Visibility.Visible : Visibility.Collapsed;
        UpdateButton.Click += async (_, _) =>
        {
            // A pending update with no Feed runs synchronously and shows Run's message. One with a
            // Feed first shows "Baixando…", then awaits RunAsync.
            if (Updates.Current is { } pending)
            {
                UpdateStatus.Text = pending.Feed == null
                    ? Updates.Run()
                    : "Baixando…";
                if (pending.Feed != null) UpdateStatus.Text = await Updates.RunAsync();
                return;
            }
            UpdateStatus.Text = "Procurando…";
            // If CheckedAt is unchanged after the check, the lookup is taken as failed, and the
            // message overwrites what ShowUpdate just set.
            var before = Updates.CheckedAt;
            await Updates.Check();
            ShowUpdate();
            if (Updates.CheckedAt == before)
                UpdateStatus.Text = Updates.UsaCanal
                    ? "Não deu para consultar o canal de atualização (sem rede)."
                    : "Não deu para falar com o GitHub (sem rede, ou o git sem login).";
        };
        Updates.Changed += ShowUpdate;
        Closed += (_, _) => Updates.Changed -= ShowUpdate;
        ShowUpdate();
    }

    /// <summary>Open on a page by its tag.</summary>
    public void Go(string page) =>
        Nav.SelectedItem = Nav.Items.OfType<ListBoxItem>()
            .First(i => (string?)i.Tag == page);

    private void ShowPage()
    {
        if (Nav.SelectedItem is not ListBoxItem item) return;
        // Only panels whose Tag equals the selected item's Tag stay visible.
        foreach (FrameworkElement panel in Pages.Children)
            panel.Visibility = Equals(panel.Tag, item.Tag) ? Visibility.Visible : Visibility.Collapsed;
        Scroller.ScrollToTop();
    }

    private void ShowUpdate()
    {
        var pending = Updates.Current;
        UpdateButton.Content = pending == null ? "Procurar" : "Atualizar";
        // With nothing pending, it shows the last check time, or the periodic-check hint before
        // any check. A pending update with no feed lists its parts and last entry, plus the others
        // (Commits 3 adds "(e mais 2)"). A feed shows its version and any notes.
        UpdateStatus.Text = pending?.Feed is not { } feed
            ? pending == null
                ? Updates.CheckedAt is { } checkedAt
                    ? $"Tudo em dia. Procurado às {checkedAt:HH:mm}."
                    : Updates.UsaCanal ? "O Farol procura versão nova ao abrir e a cada 5 minutos." : "O Farol procura no GitHub ao abrir e a cada 5 minutos."
                : $"Novidade para {string.Join(", ", pending.Parts)}: {pending.Last}"
                  + (pending.Commits > 1 ? $" (e mais {pending.Commits - 1})" : "")
            : $"Versão {feed.Versao} disponível." +
              (string.IsNullOrWhiteSpace(feed.Notas) ? "" : $" {feed.Notas}");
    }

    private static void OnChange(CheckBox box, Action<bool> change)
    {
        box.Checked += (_, _) => change(true);
        box.Unchecked += (_, _) => change(false);
    }

    private static void Theme(string theme)
    {
        App.Config.Theme = theme;
        App.Save();
        App.Restart();
    }

    internal static async Task Run(
        TextBlock status, Func<Task<string>> action)
    {
        status.Foreground = Ui.Brush("Muted");
        status.Text = "Um momento…";
        // Only these exception types are shown in the status; any other escapes the awaiting
        // handler.
        try { status.Text = await action(); }
        catch (Exception e) when (e is BalsaException or IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            status.Text = $"Não deu: {e.Message}";
            status.Foreground = new SolidColorBrush(Ui.Tone("alert"));
        }
    }

    /// <summary>
    /// Gives the last non-empty line, trimmed: "a\nb\n" yields "b", and output with no such line
    /// yields "sem resposta".
    /// </summary>
    internal static string Last(string output) =>
        output.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "sem resposta";
}
