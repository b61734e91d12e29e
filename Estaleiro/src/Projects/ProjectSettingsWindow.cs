/*
 * Shows a settings window with a side list of pages and a content area. It opens either for a
 * company folder, with only a teams page, or for a project folder, with overview, agents, memory
 * and skills pages. Reload reads the disk on a worker thread, stores the project, company and
 * error results in fields, and then calls Render to rebuild the selected page from those fields.
 * The agents and teams pages share one grid that is built once and shown over the scroll viewer.
 * The other pages are rebuilt as a fresh StackPanel on each render. Plugin toggles and skill
 * removal write project files directly, and skill removal then calls Reload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Projects;
using Estaleiro.Settings;
using Estaleiro.Shell;

namespace Estaleiro.Projects;

/// <summary>
/// Configurações da <b>empresa</b> (equipes) ou de um projeto. As páginas mostram o que o
/// claude carrega.
/// </summary>
public sealed class ProjectSettingsWindow : Window
{
    /// <summary>
    /// Null means company mode. Memory, SavePlugin and RemoveSkill use it with the null-forgiving
    /// operator because they are reachable only from the project pages.
    /// </summary>
    private readonly string? _projectDir;
    private readonly string _root;
    /// <summary>
    /// Passed unchanged to every overview read and to Teams.RootOf, which receive it as their roots
    /// argument.
    /// </summary>
    private readonly IReadOnlyList<string> _roots;
    private readonly ListBox _nav = new()
    {
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        Margin = new Thickness(8, 0, 8, 8),
    };
    /// <summary>
    /// Holds the StackPanel built by Render for the overview, memory and skills pages; it is
    /// replaced on every render.
    /// </summary>
    private readonly ContentControl _page = new();
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Column-one grid holding both the scroll viewer and the agents host in the same cell; only
    /// their Visibility decides which one is seen.
    /// </summary>
    private readonly Grid _right = new();
    /// <summary>
    /// Lives in row two of the agents host; its Content is assigned once, on the first render that
    /// creates a page for it.
    /// </summary>
    private readonly ContentControl _agents = new();
    private Grid? _agentsHost;
    private TextBlock? _agentsNote;
    private UIElement? _customAgents;
    /// <summary>
    /// _loading is true while a read runs, _reloadAgain records a request that arrived during that
    /// read, and _building keeps SelectionChanged from rendering while the constructor picks the
    /// first item.
    /// </summary>
    private bool _loading, _building, _reloadAgain;
    /// <summary>
    /// _info and _company both stay null until the first read ends; Render and RenderAgents treat
    /// that case as still loading.
    /// </summary>
    private ProjectOverviewInfo? _info;
    private CompanyInfo? _company;
    private string? _loadError;
    /// <summary>
    /// Created lazily by AgentsContent or TeamsPage, reused on later renders, and shut down when
    /// the window closes.
    /// </summary>
    private AgentsPage? _defaultAgents;

    /// <summary>
    /// Supplies the agents page when the window is hosted in the app. When absent the
    /// window uses its own page.
    /// </summary>
    public Func<ProjectOverviewInfo, UIElement>? AgentsPage { get; set; }

    // ------------------------------------------------------------- construção

    public ProjectSettingsWindow(string root, IReadOnlyList<string> roots, string? projectDir = null)
    {
        _root = root;
        _roots = roots;
        _projectDir = projectDir;

        // The trailing separators are trimmed first, because GetFileName returns an empty string
        // for a path such as "C:\work\proj\"; after trimming it returns "proj".
        var name = Path.GetFileName((projectDir ?? root).TrimEnd('\\', '/'));
        Title = projectDir == null ? $"Agentes da empresa — {name}"
            : $"Configurações do projeto — {name}";
        Width = 1000;
        Height = 700;
        MinWidth = 760;
        MinHeight = 480;
        var work = SystemParameters.WorkArea;
        // Keeps the window inside the work area with 40 pixels to spare. For example, a 680-pixel
        // work area gives a height of 640. WPF still applies MinHeight 480 if the area is smaller.
        if (Height > work.Height - 40) Height = work.Height - 40;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Glass.Dress(this);

        var grid = new Grid();
        // Fixed 280-pixel side bar; the content column takes all the remaining width.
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
        // Company mode offers only the teams page, while project mode offers four pages. The Page
        // value of each item, not its text, selects what Render draws.
        var items = projectDir == null
            ? new[] { new NavItem(Page.Equipes, "\uE716", "Equipes") }
            : new[]
            {
                new NavItem(Page.Visao, "\uE80F", "Visão geral"),
                new NavItem(Page.Agentes, "\uE77B", "Agentes"),
                new NavItem(Page.Memorias, "\uE81C", "Memórias"),
                new NavItem(Page.Skills, "\uE943", "Skills e plugins"),
            };
        _nav.ItemsSource = items;
        // Every user change of page renders with toTop true, so a new page starts scrolled to the
        // top.
        _nav.SelectionChanged += (_, _) => { if (!_building) Render(true); };
        ScrollViewer.SetHorizontalScrollBarVisibility(_nav, ScrollBarVisibility.Disabled);
        left.Children.Add(_nav);
        grid.Children.Add(left);

        // The page width is capped at 860; the agents host uses the same cap and padding so both
        // kinds of page line up.
        _page.MaxWidth = 860;
        _page.HorizontalAlignment = HorizontalAlignment.Stretch;
        _scroll = new ScrollViewer
        {
            Content = new Border { Child = _page, Padding = new Thickness(28, 20, 32, 28) },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _right.Children.Add(_scroll);
        Grid.SetColumn(_right, 1);
        grid.Children.Add(_right);
        Content = grid;

        // Monta a navegação antes de carregar os dados: a primeira página já aparece quase de
        // imediato enquanto a leitura dos arquivos roda no fundo.
        _building = true;
        // Setting SelectedItem raises SelectionChanged; the _building flag stops that event from
        // rendering, so the explicit Render below is the only one.
        _nav.SelectedItem = items[0];
        _building = false;
        Render(true);
        // Every activation re-reads the disk, so edits made outside the window show up when the
        // user comes back. A call while a read is still running reads again once it ends.
        Activated += (_, _) => Reload();
        // The null check covers the case where no default agents page was ever created, for
        // example when AgentsPage supplies the agents content.
        Closed += (_, _) => _defaultAgents?.Shutdown();
        // This first read usually still runs when the window is first activated. That activation
        // then only sets _reloadAgain, and a second read follows the first.
        Reload();
    }

    // ------------------------------------------------------------ nav / layout

    /// <summary>Lê tudo em background e aplica o resultado de uma vez na tela. Um pedido
    /// de recarregar enquanto uma leitura corre faz ler de novo quando ela acaba.</summary>
    private async void Reload()
    {
        // Calls arriving during a read are merged into one extra read instead of starting reads in
        // parallel.
        if (_loading) { _reloadAgain = true; return; }
        _loading = true;
        try
        {
            // The worker lambda uses these locals and the static readers only. The fields and
            // controls are touched after the await, back on the UI thread.
            var projectDir = _projectDir;
            var root = _root;
            var roots = _roots;
            var show = await Task.Run<(ProjectOverviewInfo? Info, CompanyInfo? Company, string? Error)>(() =>
            {
                try
                {
                    // In company mode only the company is read, so _info stays null and the
                    // project pages are never shown.
                    if (projectDir is null) return (null, CompanyOverview.Read(root, roots), null);
                    var info = ProjectOverview.Read(projectDir, roots);
                    // Finds the company folder above the project. When it is null, _company stays
                    // null and TeamUsers returns null, so no usage count is shown.
                    var companyDir = Teams.RootOf(projectDir, roots);
                    return (info, companyDir is null ? null : CompanyOverview.Read(companyDir, roots), null);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return (null, null, $"Não deu para ler os arquivos: {ex.Message}");
                }
            });
            // All three fields are replaced together, so an error from a newer read clears the
            // data from an older one, and a success clears an old error.
            _info = show.Info;
            _company = show.Company;
            _loadError = show.Error;
            // A reload keeps the reader's scroll position instead of jumping back to the top.
            Render(toTop: false);
        }
        finally { _loading = false; }
        // The read may have started before a change it must show (a skill removed after its
        // confirmation closed), so a request made meanwhile reads once more.
        if (_reloadAgain) { _reloadAgain = false; Reload(); }
    }

    /// <summary>
    /// The toTop argument is true for page changes and false for reloads. Agents and teams pages
    /// are handed to RenderAgents, which keeps its own persistent host.
    /// </summary>
    private void Render(bool toTop)
    {
        if (_nav.SelectedItem is not NavItem nav) return;
        if (nav.Page is Page.Agentes or Page.Equipes) { RenderAgents(nav); return; }
        // Hides the agents host if one was built, so that only the scroll viewer shows for these
        // pages.
        if (_agentsHost is not null) _agentsHost.Visibility = Visibility.Collapsed;
        _scroll.Visibility = Visibility.Visible;
        // The offset is taken before the content is replaced, because the new content can change
        // the scroll extent.
        var offset = _scroll.VerticalOffset;
        var stack = new StackPanel();
        stack.Children.Add(SettingsUi.PageTitle(nav.Text));
        if (_loadError is { } loadError) stack.Children.Add(ErrorText(loadError));
        // When all three fields are null, no read has finished yet. A failed read sets _loadError,
        // so it never shows the loading text.
        if (_info is null && _company is null && _loadError is null)
        {
            stack.Children.Add(SettingsUi.Muted("Carregando…"));
            _page.Content = stack;
            if (toTop) _scroll.ScrollToTop(); else _scroll.ScrollToVerticalOffset(offset);
            return;
        }
        switch (nav.Page)
        {
            // Each page draws only when project data exists. After a failed read only the title,
            // the error and the notice appear.
            case Page.Visao: if (_info is { } v) Overview(stack, v); break;
            case Page.Memorias: if (_info is { } m) Memory(stack, m); break;
            case Page.Skills: if (_info is { } s) SkillsAndPlugins(stack, s); break;
        }
        // Every scrolling page ends with the notice that changes apply to later claude sessions.
        stack.Children.Add(Notice());
        _page.Content = stack;
        if (toTop) _scroll.ScrollToTop(); else _scroll.ScrollToVerticalOffset(offset);
    }

    /// <summary>
    /// Reuses the single host and fills its note line. Load errors and matching project errors take
    /// priority, then the loading text; otherwise the note is hidden before the page content is
    /// refreshed.
    /// </summary>
    private void RenderAgents(NavItem nav)
    {
        var host = EnsureAgentsHost(nav.Text);
        _scroll.Visibility = Visibility.Collapsed;
        host.Visibility = Visibility.Visible;
        var note = _agentsNote!;
        var notes = new List<string>();
        if (_loadError is { } le) notes.Add(le);
        if (nav.Page == Page.Agentes && _info is { } i)
            notes.AddRange(i.Errors.Where(e => e.Contains("agentes") || e.Contains("equipe")));
        if (notes.Count > 0)
        {
            note.Text = string.Join("\n", notes);
            note.Foreground = Brushes.IndianRed;
            note.Visibility = Visibility.Visible;
        }
        else if (_info is null && _company is null)
        {
            note.Text = "Carregando…";
            // A resource reference is used instead of a fixed brush, so the text follows the Muted
            // resource of the current theme.
            note.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            note.Visibility = Visibility.Visible;
        }
        else note.Visibility = Visibility.Collapsed;
        // The teams page is drawn only in company mode and the agents page only in project mode,
        // so each mode fills the host from one source.
        if (nav.Page == Page.Agentes && _info is { } overview) AgentsContent(overview);
        else if (nav.Page == Page.Equipes && _company is { } companyInfo) TeamsPage(companyInfo);
    }

    /// <summary>Nested next to the side bar, never replaced by repainting the window.</summary>
    private Grid EnsureAgentsHost(string title)
    {
        // The title argument is read only on the first call. Each window mode has a single page
        // that uses the host, so the title stays correct.
        if (_agentsHost is not null) return _agentsHost;
        var host = new Grid
        {
            Margin = new Thickness(28, 20, 32, 28), MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row gives the agents content all the height left after the title and the note.
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var pageTitle = SettingsUi.PageTitle(title);
        Grid.SetRow(pageTitle, 0);
        host.Children.Add(pageTitle);
        // This one text block serves as the note for errors, the loading text and the messages
        // from SetNote; RenderAgents and SetNote switch its colour.
        var error = ErrorText("");
        error.Visibility = Visibility.Collapsed;
        Grid.SetRow(error, 1);
        host.Children.Add(error);
        Grid.SetRow(_agents, 2);
        host.Children.Add(_agents);
        _agentsNote = error;
        // Added after the scroll viewer in the same grid cell, so it draws on top of it whenever
        // it is visible.
        _right.Children.Add(host);
        return _agentsHost = host;
    }

    /// <summary>
    /// Each call builds a new red, wrapping text block; callers that only need it on failure start
    /// it collapsed with empty text.
    /// </summary>
    private static TextBlock ErrorText(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
        Foreground = Brushes.IndianRed, Margin = new Thickness(2, 0, 0, 10),
    };

    /// <summary>
    /// Built again for each render because a WPF element can have only one parent.
    /// </summary>
    private static TextBlock Notice()
    {
        var notice = SettingsUi.Muted(
            "As mudanças valem para as próximas sessões do claude; as abertas continuam como estão.", 12);
        notice.Margin = new Thickness(2, 22, 0, 0);
        return notice;
    }

    // ------------------------------------------------- páginas

    /// <summary>Primeira linha com texto.</summary>
    private static string FirstLine(string text) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

    /// <summary>
    /// Uses binary units with at most one decimal. For example, 1023 gives "1023 B", 1536 gives
    /// "1.5 KB" and 5242880 gives "5 MB". The decimal separator follows the current culture.
    /// </summary>
    private static string Size(long bytes) => bytes < 1024 ? $"{bytes} B"
        : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB"
        : $"{bytes / 1024.0 / 1024.0:0.#} MB";

    /// <summary>
    /// Any kind not listed, including Outro, falls into "Outros".
    /// </summary>
    private static string KindTitle(AgentKind k) => k switch
    {
        AgentKind.Orquestrador => "Orquestrador",
        AgentKind.Executor => "Executor",
        AgentKind.Dominio => "Domínio",
        _ => "Outros",
    };

    private static string KindGlyph(AgentKind k) => k switch
    {
        AgentKind.Orquestrador => "\uE716",
        AgentKind.Executor => "\uE768",
        AgentKind.Dominio => "\uE721",
        _ => "\uE713",
    };

    /// <summary>
    /// Opens the file with its associated program through the shell. A failure is written to the
    /// given text block, or silently ignored when none is passed.
    /// </summary>
    private static void Open(string path, TextBlock? error = null)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException)
        {
            // O arquivo saiu do disco entre ler o painel e abrir: mostrar, não derrubar a janela.
            if (error is not null) { error.Text = $"Não deu para abrir: {ex.Message}"; error.Visibility = Visibility.Visible; }
        }
    }

    /// <summary>
    /// Any creation or launch failure is swallowed, so the button simply does nothing on error.
    /// </summary>
    private static void OpenFolder(string dir)
    {
        try
        {
            // Criar antes de abrir: o explorer abre a pasta mesmo que ela ainda não exista.
            Directory.CreateDirectory(dir);
            // The folder path is quoted so that paths with spaces reach explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// Groups the agents by role in a fixed order and sorts each group by name, ignoring case.
    /// Empty groups get no heading.
    /// </summary>
    private static void AgentsByRole(Panel into, IEnumerable<OverviewAgent> agents)
    {
        var all = agents.ToList();
        foreach (var kind in new[] { AgentKind.Orquestrador, AgentKind.Executor, AgentKind.Dominio, AgentKind.Outro })
        {
            var inGroup = all.Where(a => AgentRole.Of(a.Def) == kind)
                .OrderBy(a => a.Def.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (inGroup.Count == 0) continue;
            into.Children.Add(SettingsUi.Group(KindTitle(kind)));
            foreach (var a in inGroup)
                into.Children.Add(SettingsUi.Card(KindGlyph(kind), a.Def.Name, FirstLine(a.Def.Description)));
        }
    }

    /// <summary>
    /// Draws the team, the plan approval setting, the usage count, the agents and the CLAUDE.md
    /// card, in that order, from one overview result.
    /// </summary>
    private void Overview(StackPanel p, ProjectOverviewInfo i)
    {
        foreach (var e in i.Errors.Where(e => e.Contains("agentes") || e.Contains("equipe")))
            p.Children.Add(ErrorText(e));
        // The folder name of the team is used only in the inherited title, so it is left empty
        // when there is no team folder.
        var baseName = i.TeamDir is null ? "" : Path.GetFileName(i.TeamDir.TrimEnd('\\', '/'));
        var title = i.TeamSource switch
        {
            TeamSource.Propria => "Equipe própria deste projeto",
            TeamSource.Herdada => $"Equipe herdada de {baseName}",
            _ => "Nenhuma equipe",
        };
        // Shows the agents folder for a team, or a hint to run /configure when the project has
        // none.
        var where = i.TeamSource == TeamSource.Nenhuma
            ? "Sem equipe de agentes. O /configure monta uma."
            : i.TeamDir + @"\.claude\agents";
        p.Children.Add(SettingsUi.Card("\uE716", title, where));
        p.Children.Add(SettingsUi.Card("\uE73E", $"Aprova o plano: {(i.ApprovesPlan ? "sim" : "não")}",
            i.ApprovesPlan
                ? "O orquestrador pergunta antes de o executor mexer no código."
                : "O agente central só aciona uma equipe cujo orquestrador pede aprovação."));
        // The note appears only when the company grouping knows this team and at least one project
        // uses it; a null count or zero shows nothing.
        if (i.TeamDir is not null && TeamUsers(i.TeamDir) is { } users && users > 0)
        {
            var usersNote = SettingsUi.Muted(
                $"Mudar esta equipe vale para {users} {(users == 1 ? "projeto" : "projetos")}.");
            usersNote.Margin = new Thickness(2, 4, 0, 0);
            p.Children.Add(usersNote);
        }
        // Team agents are grouped by role, while the project's own subagents follow below as one
        // list sorted by name.
        AgentsByRole(p, i.TeamAgents);
        if (i.ProjectAgents.Count > 0)
        {
            p.Children.Add(SettingsUi.Group("Subagentes do projeto"));
            foreach (var a in i.ProjectAgents.OrderBy(a => a.Def.Name, StringComparer.OrdinalIgnoreCase))
                p.Children.Add(SettingsUi.Card("\uE77B", a.Def.Name, FirstLine(a.Def.Description)));
        }
        p.Children.Add(SettingsUi.Group("CLAUDE.md"));
        var openMd = SettingsUi.Button("Abrir", () => Open(i.ClaudeMdPath));
        // A non-empty first line becomes the card title. Otherwise the card says there is no
        // CLAUDE.md, and its button is enabled only if the file exists on disk.
        if (i.ClaudeMdStart is { Length: > 0 } first)
            p.Children.Add(SettingsUi.Card("\uE8A5", first, i.ClaudeMdPath, openMd));
        else
        {
            openMd.IsEnabled = File.Exists(i.ClaudeMdPath);
            p.Children.Add(SettingsUi.Card("\uE8A5", "Sem CLAUDE.md", "O projeto não tem instruções próprias para o claude.", openMd));
        }
    }

    /// <summary>Projetos que usam esta equipe, ou <c>null</c> sem o agrupamento disponível.</summary>
    private int? TeamUsers(string teamDir)
    {
        // Returns null without company data. The ?. operator also returns null when no team
        // matches, which callers treat like the no-data case.
        if (_company is null) return null;
        var same = Norm(teamDir);
        // Both paths are normalized and compared ignoring case, so "C:\a\team\" matches
        // "C:\A\team".
        return _company.Teams.FirstOrDefault(t => Norm(t.Dir).Equals(same, StringComparison.OrdinalIgnoreCase))?.Projects.Count;
    }

    private void AgentsContent(ProjectOverviewInfo i)
    {
        // A host-supplied page is built once, from the first overview only. Later renders leave it
        // as it is and skip the default page entirely.
        if (AgentsPage is { } hostPage) { if (_customAgents is null) { _customAgents = hostPage(i); _agents.Content = _customAgents; } return; }
        // The default page receives fresh data on every render, but it goes into the content
        // control only when it was just created, so its state survives reloads.
        var fresh = _defaultAgents is null;
        var page = _defaultAgents ??= new AgentsPage();
        page.Show(i, i.TeamDir is { } dir ? TeamUsers(dir) : null);
        if (fresh) _agents.Content = page;
    }

    /// <summary>
    /// Lists the memory folder read-only. The summary card gives the total count, and the list
    /// shows the files in the order the overview supplies them.
    /// </summary>
    private void Memory(StackPanel p, ProjectOverviewInfo i)
    {
        foreach (var e in i.Errors.Where(e => e.Contains("memoria"))) p.Children.Add(ErrorText(e));
        // The _projectDir field is not null here because the memory page exists only in project
        // mode.
        var dir = Path.Combine(_projectDir!, "memoria");
        var error = ErrorText("");
        error.Visibility = Visibility.Collapsed;
        // For example, a total of 12 with 10 files listed gives "12 arquivos em memoria\" and
        // "Mostrando os 10 mais novos"; with a total of 1 the singular "arquivo" is used.
        p.Children.Add(SettingsUi.Card("\uE81C",
            i.MemoryTotal == 0 ? "Nenhum arquivo em memoria\\" : $"{i.MemoryTotal} {(i.MemoryTotal == 1 ? "arquivo" : "arquivos")} em memoria\\",
            i.MemoryTotal > i.Memory.Count
                ? $"Mostrando os {i.Memory.Count} mais novos. Só para ver: nada aqui edita nem apaga."
                : "Só para ver: nada aqui edita nem apaga.", SettingsUi.Button("Abrir pasta", () => OpenFolder(dir))));
        // With no files, only the summary card with its folder button is shown.
        if (i.Memory.Count == 0) return;
        var list = new StackPanel();
        foreach (var m in i.Memory)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new TextBlock
                { Text = (m.IsPlan ? "Plano · " : "") + m.RelativePath, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = m.RelativePath };
            // Shows the modification time in local time as day/month/year, followed by the size
            // from Size.
            var meta = SettingsUi.Muted($"{m.ModifiedUtc.ToLocalTime():dd/MM/yyyy HH:mm} · {Size(m.Length)}", 12);
            meta.Margin = new Thickness(12, 0, 12, 0);
            meta.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(meta, 1);
            // The path is captured for each row, so each Open button opens its own file.
            var path = Path.Combine(dir, m.RelativePath);
            // All rows report open failures in the same shared error line, which is added below
            // the list.
            var openButton = SettingsUi.Button("Abrir", () => Open(path, error));
            openButton.MinWidth = 64;
            Grid.SetColumn(openButton, 2);
            row.Children.Add(name); row.Children.Add(meta); row.Children.Add(openButton);
            list.Children.Add(row);
        }
        list.Children.Add(error);
        p.Children.Add(SettingsUi.CardWith("\uE8A5", "Arquivos e planos",
            "Do mais novo para o mais antigo. Os planos ficam em memoria\\planos.", list));
    }

    /// <summary>
    /// Resolves relative paths and ".." segments, then drops trailing separators so that paths with
    /// and without a final slash compare equal.
    /// </summary>
    internal static string Norm(string s) => Path.GetFullPath(s).TrimEnd('\\', '/');

    /// <summary>
    /// Shows only read errors whose text contains "settings". Plugins come first and skills after;
    /// each list shows a muted line when it is empty.
    /// </summary>
    private void SkillsAndPlugins(StackPanel p, ProjectOverviewInfo i)
    {
        foreach (var e in i.Errors.Where(e => e.Contains("settings"))) p.Children.Add(ErrorText(e));
        p.Children.Add(SettingsUi.Group("Plugins"));
        if (i.Plugins.Count == 0) p.Children.Add(SettingsUi.Muted("Nenhum plugin no .claude\\settings.json."));
        foreach (var plugin in i.Plugins) p.Children.Add(PluginCard(plugin));
        p.Children.Add(SettingsUi.Group("Skills"));
        if (i.Skills.Count == 0) p.Children.Add(SettingsUi.Muted("Nenhuma skill neste projeto."));
        foreach (var s in i.Skills) p.Children.Add(SkillCard(s));
    }

    /// <summary>
    /// Só o que o projeto escreveu aqui tem ligar/desligar: o que vem da equipe aparece só
    /// para ver.
    /// </summary>
    private Border PluginCard(OverviewPlugin plugin)
    {
        // Plugins set by the team are shown read-only, with the state the team chose.
        if (plugin.Origin == FileOrigin.Equipe)
            return SettingsUi.Card("\uE74C", $"{plugin.Name} (da equipe)",
                (plugin.Enabled ? "Ligado" : "Desligado") + " pela equipe. Só para ver aqui.");
        var error = ErrorText("");
        error.Visibility = Visibility.Collapsed;
        error.Margin = new Thickness(0);
        var box = new CheckBox { IsChecked = plugin.Enabled, Content = plugin.Enabled ? "Ligado" : "Desligado", MinWidth = 0 };
        // The flag is true only while the handler puts the box back after a failed save.
        var settling = false;
        box.Click += (_, _) =>
        {
            if (settling) return;
            // Click fires after the box has toggled, so IsChecked already holds the state the user
            // asked for.
            var enabled = box.IsChecked == true;
            try
            {
                // The label and the error line change only after the save succeeds. A failure
                // leaves the file as it was and shows the message instead.
                SavePlugin(plugin.Name, enabled);
                box.Content = enabled ? "Ligado" : "Desligado";
                error.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Volta a caixa ao estado anterior sem tentar gravar de novo.
                settling = true; box.IsChecked = !enabled; settling = false;
                error.Text = ex.Message; error.Visibility = Visibility.Visible;
            }
        };
        return SettingsUi.CardWith("\uE74C", plugin.Name, "Grava na hora no .claude\\settings.json do projeto.",
            error, box);
    }

    private void SavePlugin(string plugin, bool enabled)
    {
        // The current settings text, or null when the file is missing, goes through
        // ProjectEdits.SetPlugin. The folder is created just before writing, so a failed edit
        // creates nothing.
        var folder = Path.Combine(_projectDir!, ".claude");
        var path = Path.Combine(folder, "settings.json");
        var text = ProjectEdits.SetPlugin(File.Exists(path) ? File.ReadAllText(path) : null, plugin, enabled);
        Directory.CreateDirectory(folder);
        WriteAtomic(path, text);
    }

    /// <summary>Escreve em <c>.tmp</c> e troca de uma vez, para o app nunca deixar meio arquivo no lugar.</summary>
    private static void WriteAtomic(string path, string text)
    {
        // Writes UTF-8 without a byte order mark to a sibling .tmp file, then moves it over the
        // target. A failure before the move leaves the old file in place.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    private Border SkillCard(OverviewSkill skill)
    {
        // Skills from the team folder are shown without a remove button.
        if (skill.Origin == FileOrigin.Equipe)
            return SettingsUi.Card("\uE943", $"{skill.Name} (da equipe)", "Vem da pasta da equipe. Só para ver aqui.");
        var error = ErrorText("");
        error.Visibility = Visibility.Collapsed;
        error.Margin = new Thickness(0);
        // The skill name is used as a folder name and as a lock key in RemoveSkill.
        var remove = SettingsUi.Button("Remover…", () => RemoveSkill(skill.Name, error));
        return SettingsUi.CardWith("\uE943", skill.Name, $@".claude\skills\{skill.Name}", error, remove);
    }

    /// <summary>A pasta vai para a Lixeira (recuperável) e a entrada do lock sai, sem o que o
    /// <c>skills-lock.json</c> passa a apontar para uma skill que não existe mais. Pede
    /// confirmação com os dois efeitos na mesma mensagem.</summary>
    private void RemoveSkill(string name, TextBlock error)
    {
        // Cancel is the default button, so pressing Enter does not remove anything.
        var answer = MessageBox.Show(this,
            $"Remover a skill \"{name}\"?\n\nA pasta vai para a Lixeira e a entrada sai do skills-lock.json.",
            "Remover skill", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        if (answer != MessageBoxResult.OK) return;
        try
        {
            var folder = Path.Combine(_projectDir!, ".claude", "skills", name);
            // A missing folder is skipped, and the lock entry is still removed.
            if (Directory.Exists(folder))
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(folder,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            var lockPath = Path.Combine(_projectDir!, "skills-lock.json");
            // With no lock file there is nothing to update, and none is created.
            if (File.Exists(lockPath))
                WriteAtomic(lockPath, ProjectEdits.RemoveLockEntry(File.ReadAllText(lockPath), name));
            error.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException)
        {
            error.Text = ex.Message; error.Visibility = Visibility.Visible;
            // A failed removal returns before Reload, so the card and its error message stay on
            // screen.
            return;
        }
        // A successful removal reloads the data; the skill's card disappears once the new read
        // finishes.
        Reload();
    }

    // --------------------------------------------------------------- equipes

    /// <summary>Todas as equipes da empresa, cada uma com os projetos que a usam.</summary>
    private void TeamsPage(CompanyInfo c)
    {
        // Reports a missing company folder, or a company with no teams and no projects, through
        // the note line and leaves the agents page as it was.
        if (!c.Found) { SetNote("Não encontrei esta pasta."); return; }
        if (c.Teams.Count == 0 && c.WithoutTeam.Count == 0)
        {
            SetNote("Nenhuma equipe de agentes nesta empresa. O /configure monta uma.");
            return;
        }
        var sections = new List<AgentsSection>();
        foreach (var team in c.Teams)
        {
            var name = Path.GetFileName(team.Dir.TrimEnd('\\', '/'));
            var used = team.Projects.Count == 0
                ? "usada por: nenhum projeto"
                : "usada por: " + string.Join(", ", team.Projects.Select(x => x.Name));
            // The team at the company root gets a suffix, so it stands apart from the project
            // teams.
            sections.Add(new AgentsSection(team.IsRoot ? $"{name} (da empresa)" : name,
                $@"{team.Dir}\.claude\agents · {used}",
                team.Agents.OrderBy(a => AgentRole.Of(a.Def)).ThenBy(a => a.Def.Name,
                    StringComparer.OrdinalIgnoreCase).ToList()));
        }
        // Projects without a team get their own section with no agents, listing their names.
        if (c.WithoutTeam.Count > 0)
            sections.Add(new AgentsSection("Projetos sem equipe",
                string.Join(", ", c.WithoutTeam.Select(x => x.Name)) + ". Estes projetos não têm equipe de agentes. O /configure monta.",
                Array.Empty<OverviewAgent>()));
        var fresh = _defaultAgents is null;
        var page = _defaultAgents ??= new AgentsPage();
        // The default agents page is reused as in AgentsContent and gets the teams as sections,
        // with a note that team changes affect every project that uses them.
        page.Show(sections, "Mudar a equipe vale para todos os projetos que a usam.");
        if (fresh) _agents.Content = page;
    }

    private void SetNote(string text)
    {
        // A note that is already visible wins. RenderAgents runs first and sets any error or
        // loading text, so those are never overwritten here.
        if (_agentsNote is not { } note || note.Visibility == Visibility.Visible) return;
        note.Text = text;
        note.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        note.Visibility = Visibility.Visible;
    }

    private sealed record NavItem(Page Page, string Glyph, string Text);
    /// <summary>
    /// The values match the side-bar items. Visao, Memorias and Skills render in the scroll viewer,
    /// while Agentes and Equipes render in the agents host.
    /// </summary>
    private enum Page { Visao, Agentes, Memorias, Skills, Equipes }
}
