using System.Collections.ObjectModel;
using System.ComponentModel;
using Estaleiro.Core.Projects;

namespace Estaleiro.Sidebar;

/// <summary>Pasta da árvore; as pastas-projeto carregam as sessões filhas.</summary>
public sealed class FolderItem : INotifyPropertyChanged
{
    public FolderItem(ProjectNode node, Func<FolderItem, Task<List<object>>> sessions, bool isRoot = false)
    {
        Node = node;
        IsRoot = isRoot;
        _sessions = sessions;
        // Child folders are built up front with the same loader; only sessions load lazily.
        foreach (var c in node.Children) Children.Add(new FolderItem(c, sessions));
        // placeholder vira filho real no 1º clique na seta, quando as sessões forem carregadas
        if ((node.IsProject || isRoot) && Children.Count == 0) Children.Add(Placeholder.Instance);
    }

    public ProjectNode Node { get; }
    public bool IsRoot { get; }
    public string Name => Node.Name;
    public string Path => Node.Path;
    public bool IsProject => Node.IsProject;
    public ObservableCollection<object> Children { get; } = new();

    /// <summary>Quantas sessões estão vivas aqui: nenhuma, uma ("1 viva", singular) ou várias, plural.</summary>
    public string? LiveCount { get; private set; }

    bool _expanded;
    readonly Func<FolderItem, Task<List<object>>> _sessions;
    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            // Ignoring a repeat set stops a second reload when the binding writes back the same
            // value.
            if (_expanded == value) return;
            _expanded = value;
            // abriu a pasta: recarrega as sessões
            if (value) RefreshSessions();
            PropertyChanged?.Invoke(this, new(nameof(IsExpanded)));
        }
    }

    /// <summary>Repovoa os filhos de sessão com as recém-carregadas, à frente das pastas.
    /// Os filhos-pasta ficam.</summary>
    public async void RefreshSessions()
    {
        // async void: a throw from the loader is not returned to the caller.
        var fresh = await _sessions(this);
        // This also drops the placeholder, since it is not a FolderItem.
        foreach (var old in Children.Where(c => c is not FolderItem).ToList()) Children.Remove(old);
        var i = 0;
        // Inserting from index 0 keeps the loaded order and puts sessions ahead of the subfolders.
        foreach (var item in fresh) Children.Insert(i++, item);
    }

    bool _selected;
    public bool IsSelected
    {
        get => _selected;
        set { if (_selected != value) { _selected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); } }
    }

    public void SetLive(int count)
    {
        LiveCount = count is 0 ? null : count is 1 ? "1 viva" : $"{count} vivas";
        PropertyChanged?.Invoke(this, new(nameof(LiveCount)));
    }

    /// <summary>Todas as pastas da subárvore.</summary>
    public IEnumerable<FolderItem> Descendants()
    {
        foreach (var c in Children.OfType<FolderItem>())
        {
            yield return c;
            // Depth-first and recursive; only folders already in Children are visited.
            foreach (var d in c.Descendants()) yield return d;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
