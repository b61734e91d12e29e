using Estaleiro.Core.Maps;
using Xunit;

namespace Tests.Core;

public class MapsTests
{
    [Fact]
    public void Allowed_NotHome()
    {
        // The drive-root branch compares "C:" with "C:"; a Unix root trims to "" and has no such
        // pair, so only the profile branch runs here.
        using var t = new Scratch();
        var home = t.Sub("home");
        // A trailing slash still names the profile itself, so it is refused.
        Assert.False(ProjectMap.Allowed(home + "/", home));
        Assert.True(ProjectMap.Allowed(t.P("home/proj"), home));
    }

    [Fact]
    public void Prepare_WritesIgnoreAndGitExclude_Once()
    {
        using var t = new Scratch();
        var p = t.Sub("p");
        ProjectMap.Prepare(p);
        Assert.StartsWith("# Criado pelo Estaleiro", File.ReadAllText(t.P("p/.graphifyignore")));
        Assert.False(Directory.Exists(t.P("p/.git")));

        File.WriteAllText(t.P("p/.graphifyignore"), "meu\n");
        // The existing graphify-out/ entry has spaces around it and no final newline.
        t.Put("p/.git/info/exclude", "*.log\n  graphify-out/  ");
        ProjectMap.Prepare(p);
        ProjectMap.Prepare(p);
        Assert.Equal("meu\n", File.ReadAllText(t.P("p/.graphifyignore")));
        // The padded entry still counts as present, and a newline is added before the one missing
        // entry. Running Prepare twice appends nothing more.
        Assert.Equal("*.log\n  graphify-out/  \n.graphifyignore\n", File.ReadAllText(t.P("p/.git/info/exclude")));

        t.Sub("q/.git");
        ProjectMap.Prepare(t.P("q"));
        // A bare .git folder gets info/exclude created with both entries.
        Assert.Equal("graphify-out/\n.graphifyignore\n", File.ReadAllText(t.P("q/.git/info/exclude")));
    }

    [Fact]
    public void BuildArgs_UpdateArgs()
    {
        // A path with a space stays one argument.
        Assert.Equal([["extract", "/a b", "--code-only"], ["cluster-only", "/a b", "--no-label"]], ProjectMap.BuildArgs("/a b"));
        Assert.Equal(["update", "/a b"], ProjectMap.UpdateArgs("/a b"));
    }

    [Fact]
    public void ParseReport_ReadSummary_SessionContext_Reply()
    {
        var built = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // "1.234" uses a dot as the thousands separator and reads as 1234.
        const string report = "# Grafo\n1.234 nodes · 56 edges · 7 communities\n## God Nodes\n1. `Foo` - 40\n2. `Bar`\n3. `Foo`\n## Outras\n1. `Baz`\n";
        var s = ProjectMap.ParseReport(report, built)!;
        Assert.Equal((1234, 56, 7, built), (s.Nodes, s.Edges, s.Communities, s.BuiltUtc));
        // Hubs come only from the God Nodes section, and a repeated Foo is kept once; Baz, in
        // another section, is ignored.
        Assert.Equal(["Foo", "Bar"], s.Hubs);
        Assert.Null(ProjectMap.ParseReport("sem tamanho", built));

        using var t = new Scratch();
        // Without graphify-out there is no summary and Exists is false.
        Assert.Null(ProjectMap.ReadSummary(t.P()));
        Assert.False(ProjectMap.Exists(t.P()));
        t.Put("graphify-out/GRAPH_REPORT.md", report);
        Assert.Equal(1234, ProjectMap.ReadSummary(t.P())!.Nodes);

        string Age(TimeSpan since) => ProjectMap.SessionContext("p", s, built + since);
        Assert.Contains("(1234 nós, 56 ligações, 7 comunidades; atualizado agora há pouco)", Age(TimeSpan.FromMinutes(1)));
        Assert.Contains("atualizado há 30 min)", Age(TimeSpan.FromMinutes(30)));
        // Ages round down to whole units: 90 min reads "1 h", and 47 h reads "1 dias".
        Assert.Contains("atualizado há 1 h)", Age(TimeSpan.FromMinutes(90)));
        Assert.Contains("atualizado há 1 dias)", Age(TimeSpan.FromHours(47)));
        Assert.EndsWith(" Núcleos do projeto: Foo, Bar.", Age(TimeSpan.Zero));
        // With no hubs the hub sentence is left out, so the closing instruction ends the text.
        Assert.EndsWith("não rode graphify update nem extract.", ProjectMap.SessionContext("p", s with { Hubs = [] }, built));

        Assert.Equal("""{"hookSpecificOutput":{"hookEventName":"SessionStart","additionalContext":"ctx"}}""", ProjectMap.SessionStartReply("ctx"));
    }

    [Fact]
    public void Locate_PathThenNewestPython()
    {
        using var t = new Scratch();
        t.Put("app/Python/Python39/Scripts/graphify.exe");
        t.Put("app/Python/Python312/Scripts/graphify.exe");
        // Python313x is passed over, so only a plain number after "Python" counts as a version.
        t.Put("app/Python/Python313x/Scripts/graphify.exe");
        t.Put("local/Programs/Python/Python312/Scripts/graphify.exe");       // a tie: appData wins
        Assert.Equal(t.P("app/Python/Python312/Scripts/graphify.exe"), ProjectMap.Locate("", t.P("app"), t.P("local")));
        var local313 = t.Put("local/Programs/Python/Python313/Scripts/graphify.exe");
        // A PATH folder without graphify falls through, and local 313 beats app 312 as the newer
        // version.
        Assert.Equal(local313, ProjectMap.Locate(t.P("vazio"), t.P("app"), t.P("local")));
        var onPath = t.Put("bin/graphify.exe");
        // PATH entries split on ';', and a hit on PATH wins over any newer Python install.
        Assert.Equal(onPath, ProjectMap.Locate($"{t.P("vazio")};{t.P("bin")}", t.P("app"), t.P("local")));
        Assert.Null(ProjectMap.Locate("", null, null));
    }

    [Fact]
    public void Compact_MaxNodes()
    {
        using var t = new Scratch();
        var f = t.Put("graph.json", """
            {"nodes":[{"id":"a","label":"A","source_file":"a.cs","source_location":"L12","community":1},
                      {"id":"b","label":"B"},{"id":"c","label":"C"},{"id":"d"},{"label":"sem id"}],
             "links":[{"source":"a","target":"b"},{"source":"b","target":"a"},{"source":"a","target":"c"},
                      {"source":"a","target":"a"},{"source":"c","target":"d"},{"source":"a"}]}
            """);
        var v = ProjectMap.Compact(f, 3);
        // The entry without an id is dropped, leaving 4 nodes.
        Assert.Equal((4, 4), (v.TotalNodes, v.TotalEdges));
        Assert.Equal(["a", "b", "c"], v.Nodes.Select(n => n.Id));
        Assert.Equal(new MapNode("a", "A", "a.cs", 12, 1, 3), v.Nodes[0]);
        // A node with no label shows its id, and a missing community reads -1.
        Assert.Equal(("d", -1), (ProjectMap.Compact(f, 9).Nodes[3].Label, ProjectMap.Compact(f, 9).Nodes[3].Community));
        // Kept edges join only kept nodes. a→b and b→a become one edge, and a→a is dropped,
        // leaving (0,1) and (0,2).
        Assert.Equal([(0, 1), (0, 2)], v.Edges.OrderBy(e => e));
        Assert.Empty(ProjectMap.Compact(t.Put("g2.json", """{"nodes":[{"id":"x"}],"edges":[]}"""), 5).Edges);
    }
}
