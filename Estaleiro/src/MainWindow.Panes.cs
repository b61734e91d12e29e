using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Estaleiro.Agents;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Maps;
using Estaleiro.Core.Sessions;
using Estaleiro.Core.State;
using Estaleiro.Core.Usage;
using Estaleiro.Maps;
using Estaleiro.Sessions;

namespace Estaleiro;

/// <summary>O cabeçalho da sessão, o painel de agentes, o mapa e as larguras das colunas.</summary>
public partial class MainWindow
{
    // code.cmd on PATH, looked up once: files open in the editor, or else in the Explorer.
    private static readonly bool CodeAvailable = (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
        .Any(d => File.Exists(Path.Combine(d, "code.cmd")));
    // The newest files each project touched, without repeats.
    private readonly Dictionary<string, List<string>> _touched = new(StringComparer.OrdinalIgnoreCase);
    // The selected project's agents and their avatar seeds, read on selection and on Changed.
    private IReadOnlyList<AgentEntry> _agents = [];
    private readonly Dictionary<string, string?> _seeds = new(StringComparer.OrdinalIgnoreCase);
    private string? _agentsDir;
    private double _rightWidth, _mapHeight;

    private void InitPanes()
    {
        var s = Settings.Read();
        // Both widths are clamped on load, so a bad saved value can't make a column unusable. The
        // map height is stored unclamped; MapRow.MinHeight still holds it at 120 or more while the
        // map shows.
        SideColumn.Width = new GridLength(SideWidth.Clamp(s.LarguraLateral));
        _rightWidth = SideWidth.Clamp(s.LarguraAgentes);
        _mapHeight = s.AlturaMapa;
        // _agentsDir is still null here, so the first RefreshPanes counts as a project change and
        // loads the agents and the map.
        RefreshPanes();
    }

    // ------------------------------------------------------------- session header

    private void RefreshHeader()
    {
        var tab = _selected;
        // The header is hidden and the actor rows are cleared before the null return, so no rows
        // from the previous tab stay behind.
        Header.Visibility = tab == null ? Visibility.Collapsed : Visibility.Visible;
        ActorsPanel.Children.Clear();
        if (tab == null) return;
        HeaderNameRun.Text = tab.HeaderName is { } name ? "  ·  " + name : "";
        if (tab.ShowsActors)
            foreach (var a in tab.Actors)
            {
                // Subagents are indented 18 under the actor that launched them.
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(a.IsSubagent ? 18 : 0, 2, 0, 0) };
                row.Children.Add(Avatar(a.Name, 16));
                row.Children.Add(new TextBlock { Text = a.Name, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                if (a.Task is { Length: > 0 } task)
                    row.Children.Add(Muted("  " + task));
                if (a.Acting) row.Children.Add(new TypingBubble());
                ActorsPanel.Children.Add(row);
            }
        // The usage line keeps only the parts that exist, for example "model · contexto 42%".
        // Without a model it is just "contexto 42%", and it is empty when there is no usage.
        var u = UsageBook.ForTab(_sessions.Accounts.Usage(tab.Account), tab.Usage);
        UsageText.Text = u == null ? "" : string.Join(" · ", new[] { u.Model, u.ContextPct is { } c ? $"contexto {c:0}%" : null }
            .Where(x => !string.IsNullOrEmpty(x)));
    }

    private AvatarView Avatar(string name, double size) => new()
    {
        Traits = AgentAvatar.For(name, _seeds.GetValueOrDefault(name)),
        Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
    };

    private TextBlock Muted(string text) => new()
    {
        Text = text, VerticalAlignment = VerticalAlignment.Center, Style = (Style)FindResource("MutedText"),
    };

    // ------------------------------------------------------------- agents pane and map

    /// <summary>The project the right column follows; null for no tab, a login tab or the central.</summary>
    private string? PaneDir => _selected is { IsLogin: false } t && !IsCentral(t) ? t.ProjectDir : null;

    /// <summary>Redraws the right column; the agents are read again on reload or when the project changes.</summary>
    private void RefreshPanes(bool reload = false)
    {
        var dir = PaneDir;
        var map = dir != null && Settings.Read().MapaDosProjetos;
        AgentsPane.Visibility = dir != null ? Visibility.Visible : Visibility.Collapsed;
        MapHost.Visibility = map ? Visibility.Visible : Visibility.Collapsed;
        MapSplitter.Visibility = map ? Visibility.Visible : Visibility.Collapsed;
        AgentsRow.MinHeight = dir != null ? 120 : 0;
        MapRow.MinHeight = map ? 120 : 0;
        MapRow.Height = new GridLength(map ? _mapHeight : 0);
        // An empty right column gives its room back, so the central panel falls back to TerminalHost.
        RightColumn.Width = new GridLength(dir != null ? _rightWidth : 0);
        // When the column is hidden, both limits are relaxed. Otherwise MinWidth would keep it
        // wider than the zero width just set.
        RightColumn.MinWidth = dir != null ? SideWidth.Min : 0;
        RightColumn.MaxWidth = dir != null ? SideWidth.Max : double.PositiveInfinity;
        RightSplitter.Visibility = AgentsPane.Visibility;
        // The body is cleared before the null return. Resetting _agentsDir means any later project
        // counts as moved.
        AgentsBody.Children.Clear();
        if (dir == null) { _agentsDir = null; return; }
        // The agents are reread only on reload or when the project changes. The map redraws only
        // on a project change, because it has its own loading state.
        var moved = !SameDir(dir, _agentsDir);
        if (reload || moved) LoadAgents(dir);
        // PaneDir is non-null only when _selected is, so the ! holds here.
        FillAgents(dir, _selected!);
        if (moved) RefreshMap();
    }

    private void LoadAgents(string dir)
    {
        // The seeds are cleared and rebuilt with the list. A stale seed would give a renamed agent
        // the wrong avatar.
        _agentsDir = dir;
        _agents = _sessions.AgentsFor(dir);
        _seeds.Clear();
        foreach (var e in _agents)
        {
            // An unreadable agent file only loses its seed, and its avatar uses no seed. Other
            // exceptions are not caught.
            try { _seeds[e.Def.Name] = AgentFrontmatter.Get(File.ReadAllText(e.Path), "avatar"); }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
        }
    }

    private void FillAgents(string dir, SessionTab tab)
    {
        var body = AgentsBody.Children;
        body.Add(Section("Agentes do projeto"));
        // Activity is gathered from every tab open on this project, not just the selected one. A
        // tab with no name counts as "Claude", the same fallback used for main below.
        var activity = AgentActivity.Of(_sessions.Tabs.Where(t => SameDir(t.ProjectDir, dir))
            .Select(t => (t.HeaderName ?? "Claude", t.Work.Actors(t.Status))));
        if (_agents.Count == 0) body.Add(Line(Muted("Nenhum agente neste projeto.")));
        foreach (var entry in _agents)
        {
            // A transparent background makes the whole row hit-testable. With a null background,
            // only the text would take clicks.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Background = System.Windows.Media.Brushes.Transparent,
                ToolTip = entry.Def.Description, Cursor = Cursors.Hand };
            row.Children.Add(Avatar(entry.Def.Name, 22));
            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            text.Children.Add(new TextBlock { Text = entry.Def.Name });
            if (activity.TryGetValue(entry.Def.Name, out var a) && a.Doing is { } doing) text.Children.Add(Muted(doing));
            row.Children.Add(text);
            // A double click opens a session with this agent.
            row.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) _sessions.New(dir, entry); };
            body.Add(Line(row));
        }

        var work = tab.Work;
        var main = tab.HeaderName ?? "Claude";
        if (work.Delegated)
        {
            body.Add(Section("Trabalho"));
            foreach (var d in WorkText.Delegations(main, work.Tasks)) body.Add(Line(new TextBlock { Text = d, TextWrapping = TextWrapping.Wrap }));
            foreach (var t in work.Tasks)
                body.Add(Line(Muted($"{t.AgentType}: {t.Description ?? ""} — {WorkText.State(t.State)}")));
        }
        if (work.Files.Count > 0)
        {
            body.Add(Section(WorkText.Files(work.Files.Count)));
            foreach (var f in work.Files)
            {
                var authors = WorkText.Authors(f.Authors, main, work.Delegated);
                body.Add(FileRow(f.Path, authors.Count > 0 ? string.Join(", ", authors) : null));
            }
        }
        if (_touched.TryGetValue(dir, out var touched) && touched.Count > 0)
        {
            body.Add(Section("Arquivos mexidos"));
            foreach (var path in touched) body.Add(FileRow(path, null));
        }
    }

    private TextBlock Section(string text) => new() { Text = text, Style = (Style)FindResource("SectionTitle") };

    private static FrameworkElement Line(FrameworkElement e)
    {
        e.Margin = new Thickness(12, 3, 12, 3);
        return e;
    }

    private FrameworkElement FileRow(string path, string? who)
    {
        // The transparent background lets the whole row take the click, not just the text.
        var row = new StackPanel { Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = path };
        row.Children.Add(new TextBlock { Text = Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis });
        if (who != null) row.Children.Add(Muted(who));
        // A single click opens the file; no line is passed.
        row.MouseLeftButtonUp += (_, _) => OpenFile(path, null);
        return Line(row);
    }

    private static void OpenFile(string path, int? line)
    {
        var (exe, args) = FileOpen.Command(path, CodeAvailable, line);
        // Failures are logged rather than thrown, since this runs from a click handler.
        try { Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { Errors.Log("abrir arquivo", e); }
    }

    /// <summary>
    /// Keeps up to 8 recent files per project, newest first, with case-insensitive duplicates
    /// removed. Touching an existing path moves it to the front. A ninth new path drops the oldest.
    /// </summary>
    private void Touched(string projectDir, string path)
    {
        if (!_touched.TryGetValue(projectDir, out var list)) _touched[projectDir] = list = [];
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        if (list.Count > 8) list.RemoveRange(8, list.Count - 8);
        // Only the project on screen needs a redraw.
        if (SameDir(projectDir, PaneDir)) RefreshPanes();
    }

    private async void RefreshMap()
    {
        var dir = PaneDir;
        // The map is read only when the setting shows it.
        if (dir == null || MapHost.Visibility != Visibility.Visible) return;
        var state = _sessions.Maps.StateOf(dir);
        var (text, button) = state switch
        {
            MapState.Criando => ("Montando o mapa…", null),
            MapState.Atualizando => ("Atualizando…", null),
            MapState.Falhou => ("Não deu para montar o mapa (veja o log de erros)", "Tentar de novo"),
            MapState.SemGraphify => ("O graphify não está instalado", null),
            MapState.Pronto => ("", null),
            _ => ("Sem mapa", "Montar"),
        };
        MapText.Text = text;
        MapButton.Content = button;
        MapButton.Visibility = button == null ? Visibility.Collapsed : Visibility.Visible;
        MapOpen.Visibility = state == MapState.Pronto ? Visibility.Visible : Visibility.Collapsed;
        // The old project's hubs and nodes are cleared before the await, so they don't linger
        // under a new state.
        MapHubs.Text = "";
        MapNodes.ItemsSource = null;
        if (state != MapState.Pronto) return;
        try
        {
            // The summary and graph are read off the UI thread. The graph is cut down to 12 nodes.
            var (summary, view) = await Task.Run(() => (ProjectMap.ReadSummary(dir), ProjectMap.Compact(ProjectMap.GraphFile(dir), 12)));
            // The selection may have changed during the await. A result for another project is
            // dropped.
            if (!SameDir(dir, PaneDir)) return;
            // Without a summary, the text stays empty, as set for Pronto.
            if (summary != null)
            {
                MapText.Text = $"{summary.Nodes} nós · {summary.Edges} ligações · {summary.Communities} comunidades";
                MapHubs.Text = summary.Hubs.Count > 0 ? "Centrais: " + string.Join(", ", summary.Hubs) : "";
            }
            MapNodes.ItemsSource = view.Nodes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Errors.Log("mapa do projeto", e);
        }
    }

    private void MapButton_Click(object sender, RoutedEventArgs e)
    {
        if (PaneDir is { } dir) _sessions.Maps.Ensure(dir, true);
    }

    private void MapNode_Click(object sender, MouseButtonEventArgs e)
    {
        // n.File is relative to the project folder.
        if ((sender as FrameworkElement)?.DataContext is MapNode n && PaneDir is { } dir)
            OpenFile(Path.Combine(dir, n.File), n.Line);
    }

    private void MapOpen_Click(object sender, RoutedEventArgs e)
    {
        if (PaneDir is not { } dir) return;
        try { Process.Start(new ProcessStartInfo(ProjectMap.HtmlFile(dir)) { UseShellExecute = true }); }
        catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException) { Errors.Log("mapa do projeto", x); }
    }

    // ------------------------------------------------------------- column and row sizes

    private void SideSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // The splitter can drag past the limits, so the clamped width is written back to the
        // column before saving.
        var width = SideWidth.Clamp(SideColumn.ActualWidth);
        SideColumn.Width = new GridLength(width);
        Settings.Update(s => s.LarguraLateral = width);
    }

    private void RightSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // It is kept clamped so the next RefreshPanes restores a valid width.
        _rightWidth = SideWidth.Clamp(RightColumn.ActualWidth);
        Settings.Update(s => s.LarguraAgentes = _rightWidth);
    }

    private void MapSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _mapHeight = MapRow.ActualHeight;
        Settings.Update(s => s.AlturaMapa = _mapHeight);
    }
}
