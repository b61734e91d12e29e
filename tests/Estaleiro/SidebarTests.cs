using Estaleiro.Core.Claude;
using Estaleiro.Core.Projects;
using Estaleiro.Sidebar;
using Xunit;

// Namespace Tests, like EstaleiroTests.cs: a Tests.Estaleiro namespace would hide the root
// Estaleiro namespace from the other Tests.* files.
namespace Tests;

/// <summary>The sidebar's project tree and its rows, as MainWindow feeds them.</summary>
public class EstaleiroSidebarTests
{
    static ProjectNode Node(string name, bool project, params ProjectNode[] children) =>
        new(name, Path.Combine(Path.GetTempPath(), name), project, children);

    static Func<FolderItem, Task<List<object>>> Loader(params object[] items) => _ => Task.FromResult(items.ToList());

    [Fact]
    public void FolderItem_ProjectWithoutChildren_HasPlaceholder()
    {
        Assert.Same(Placeholder.Instance, Assert.Single(new FolderItem(Node("p", true), Loader()).Children));
        Assert.Same(Placeholder.Instance, Assert.Single(new FolderItem(Node("raiz", false), Loader(), isRoot: true).Children));
        // A plain folder with no project under it has nothing to open.
        Assert.Empty(new FolderItem(Node("pasta", false), Loader()).Children);
    }

    [Fact]
    public void FolderItem_RefreshSessions_PutsSessionsBeforeSubfolders_DropsPlaceholder()
    {
        var leaf = new FolderItem(Node("p", true), Loader("s1", "s2"));
        leaf.IsExpanded = true; // expanding the folder in the tree loads its sessions
        Assert.Equal(new object[] { "s1", "s2" }, leaf.Children);

        var parent = new FolderItem(Node("q", true, Node("sub", true)), Loader("s1", "s2"));
        parent.RefreshSessions();
        parent.RefreshSessions(); // a reload replaces the session rows, it does not add more
        Assert.Equal(3, parent.Children.Count);
        Assert.Equal("s1", parent.Children[0]);
        Assert.Equal("s2", parent.Children[1]);
        Assert.Equal("sub", Assert.IsType<FolderItem>(parent.Children[2]).Name);
    }

    [Fact]
    public void FolderItem_SetLive_SingularPlural()
    {
        var f = new FolderItem(Node("p", true), Loader());
        f.SetLive(1);
        Assert.Equal("1 viva", f.LiveCount);
        f.SetLive(3);
        Assert.Equal("3 vivas", f.LiveCount);
        f.SetLive(0);
        Assert.Null(f.LiveCount);
    }

    [Fact]
    public void FolderItem_Descendants_DepthFirst()
    {
        var root = new FolderItem(Node("r", false, Node("a", false, Node("a1", true)), Node("b", true)), Loader(), isRoot: true);
        Assert.Equal(["a", "a1", "b"], root.Descendants().Select(f => f.Name));
    }

    [Fact]
    public void StoppedSessionItem_When_Buckets()
    {
        string When(TimeSpan ago, DateTime? at = null) =>
            new StoppedSessionItem("p", new SessionSummary(Guid.NewGuid(), "t", at ?? DateTime.UtcNow - ago)).When;
        Assert.Equal("agora", When(TimeSpan.FromSeconds(30)));
        Assert.Equal("5 min", When(TimeSpan.FromMinutes(5.5)));
        Assert.Equal("3 h", When(TimeSpan.FromHours(3.5)));
        Assert.Equal("2 d", When(TimeSpan.FromDays(2.5)));
        var old = DateTime.UtcNow.AddDays(-10);
        Assert.Equal(old.ToLocalTime().ToString("dd/MM"), When(default, old));
    }
}
