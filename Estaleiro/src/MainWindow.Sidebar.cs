using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Projects;
using Estaleiro.Projects;
using Estaleiro.Sessions;
using Estaleiro.Sidebar;

namespace Estaleiro;

/// <summary>A barra lateral: "Em andamento", a árvore de projetos e o rodapé de contas.</summary>
public partial class MainWindow
{
    private readonly ObservableCollection<SessionTab> _live = [];
    private readonly ObservableCollection<FolderItem> _roots = [];
    // Rebuilds race each other (settings, projeto_criar); only the newest one lands.
    private int _treeVersion;

    private void InitSidebar()
    {
        LiveList.ItemsSource = _live;
        ProjectTree.ItemsSource = _roots;
        RebuildTree();
        RefreshAccounts();
        // The countdowns under the rings move with the clock.
        new DispatcherTimer(TimeSpan.FromSeconds(60), DispatcherPriority.Background, (_, _) => RefreshAccounts(), Dispatcher).Start();
    }

    private static bool SameDir(string? a, string? b) => a != null && b != null &&
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What is going on: the working and waiting tabs, plus the alive ones still in the background
    /// — a team tab held at its trust card is ready, not busy, and the central agent says it is here.
    /// </summary>
    private void RefreshLive()
    {
        var list = _sessions.Live.Concat(_sessions.Tabs.Where(t => t.Alive && t.Background)).Distinct().ToList();
        if (!list.SequenceEqual(_live))
        {
            _live.Clear();
            foreach (var t in list) _live.Add(t);
        }
        LiveEmpty.Visibility = _live.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------- project tree

    private async void RebuildTree()
    {
        var version = ++_treeVersion;
        var roots = _sessions.ProjectRoots();
        var nodes = await Task.Run(() => roots.Select(r => (Root: r, Node: ProjectScanner.Scan(r, 3))).ToList());
        if (version != _treeVersion) return;
        _roots.Clear();
        foreach (var (root, node) in nodes)
            _roots.Add(new FolderItem(node ?? new ProjectNode(Path.GetFileName(Path.TrimEndingDirectorySeparator(root)) + " (pasta não encontrada)",
                root, false, []), LoadSessions, isRoot: true));
        RefreshCounts();
    }

    /// <summary>A folder's sessions: its open tabs, the stopped transcripts, a new one and its agents.</summary>
    private async Task<List<object>> LoadSessions(FolderItem f)
    {
        var dir = f.Path;
        var items = new List<object>(_sessions.Tabs.Where(t => !t.IsLogin && SameDir(t.ProjectDir, dir)));
        // A transcript that is any open tab's earlier or later segment is that tab, not a stopped one.
        var open = _sessions.Tabs.SelectMany(t => t.Sessions).ToHashSet();
        var (recent, agentCount) = await Task.Run(() => (_sessions.Transcripts.Recent(dir), _sessions.AgentsFor(dir).Count));
        items.AddRange(recent.Where(s => !open.Contains(s.Id)).Select(s => new StoppedSessionItem(dir, s)));
        items.Add(new NewSessionItem(dir));
        if (agentCount > 0) items.Add(new AgentsNodeItem(dir, agentCount));
        return items;
    }

    private IEnumerable<FolderItem> AllFolders() => _roots.SelectMany(r => r.Descendants().Prepend(r));

    /// <summary>Each folder counts its alive tabs; open folders reload their sessions.</summary>
    private void RefreshCounts()
    {
        foreach (var f in AllFolders())
        {
            f.SetLive(_sessions.Tabs.Count(t => t.Alive && !t.IsLogin && SameDir(t.ProjectDir, f.Path)));
            if (f.IsExpanded) f.RefreshSessions();
        }
    }

    /// <summary>A click on a session row, in the tree or in "Em andamento".</summary>
    private void Item_Click(object sender, MouseButtonEventArgs e)
    {
        var target = (FrameworkElement)sender;
        switch (target.DataContext)
        {
            case SessionTab tab:
                Select(tab);
                break;
            case StoppedSessionItem s:
                // Resume checks the tab's first id only; a transcript from after a switch is already open.
                if (_sessions.FindSession(s.Session.Id) is { } open) Select(open);
                else _sessions.Resume(s.Session.Id, s.ProjectDir);
                break;
            case NewSessionItem n:
                Menu(target, NewSessionMenu(n.ProjectDir));
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>The agent menu for a new tab: a plain session, then each agent the project sees.</summary>
    private List<(string, Action)> NewSessionMenu(string dir)
    {
        var items = new List<(string, Action)> { ("Sessão comum", () => _sessions.New(dir)) };
        foreach (var entry in _sessions.AgentsFor(dir))
            items.Add(($"{entry.Def.Name} · {ScopeName(entry.Scope)}", () => _sessions.New(dir, entry)));
        return items;
    }

    private static string ScopeName(AgentScope scope) => scope switch
    {
        AgentScope.Persona => "persona",
        AgentScope.Projeto => "projeto",
        _ => "global",
    };

    private void Folder_RightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not FolderItem f || !(f.IsProject || f.IsRoot)) return;
        e.Handled = true;
        var items = new List<(string, Action)>();
        if (f.IsProject)
        {
            var root = _roots.FirstOrDefault(r => r == f || r.Descendants().Contains(f))?.Path ?? f.Path;
            items.Add(("Configurações do projeto…", () =>
                new ProjectSettingsWindow(root, _sessions.ProjectRoots(), f.Path) { Owner = this }.Show()));
        }
        if (f.IsRoot)
            items.Add(("Agentes da empresa…", () =>
                new ProjectSettingsWindow(f.Path, _sessions.ProjectRoots()) { Owner = this }.Show()));
        items.Add(("Nova sessão", () => _sessions.New(f.Path)));
        Menu((FrameworkElement)sender, items);
    }

    // ------------------------------------------------------------- account footer

    private void RefreshAccounts()
    {
        var now = DateTimeOffset.Now;
        var accounts = _sessions.Accounts;
        var active = accounts.Active.Nome;
        var rows = accounts.Accounts.Select(a =>
        {
            var u = accounts.Usage(a.Nome);
            return new AccountQuotaRow(a.Nome, string.Equals(a.Nome, active, StringComparison.OrdinalIgnoreCase), a.Ativa,
                accounts.IsExhausted(a.Nome), QuotaGauge.Of("5h", u?.FiveHour, now, false), QuotaGauge.Of("7d", u?.Week, now, true));
        }).ToList();
        AccountList.ItemsSource = rows;
        Resources["AccountTagVisibility"] = rows.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The footer switcher: the clicked account takes the new sessions.</summary>
    private void Account_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AccountQuotaRow { Enabled: true } row) return;
        Settings.Update(s => s.ContaAtiva = row.Name);
        RefreshAccounts();
    }

    private void Account_RightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AccountQuotaRow row) return;
        e.Handled = true;
        var items = new List<(string, Action)>();
        // The default account has no login tab (Rotation.ForLogin never returns it).
        if (_sessions.Accounts.Find(row.Name) is { IsDefault: false } a)
            items.Add(("Entrar de novo…", () => Select(_sessions.OpenLogin(a))));
        items.Add(("Configurar contas…", () => OpenSettings("Contas")));
        Menu((FrameworkElement)sender, items);
    }
}
