using System.Diagnostics;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Projects;
using Xunit;

namespace Tests.Core;

public class ProjectsTests
{
    [Fact]
    public void Scan_TreeOfProjects_MarkersSkipsPruneOrder()
    {
        using var t = new Scratch();
        // A missing folder gives null. An existing empty folder gives a node that is not a
        // project.
        Assert.Null(ProjectScanner.Scan(t.P("nada"), 3));
        var empty = ProjectScanner.Scan(t.Sub("vazia"), 3)!;
        Assert.False(empty.IsProject);
        Assert.Empty(empty.Children);

        t.Put("r/web/package.json", "{}");
        t.Put("r/lib/.git", "gitdir: x");            // a .git file counts
        t.Put("r/grupo/Zeta/Zeta.csproj");
        t.Put("r/grupo/alfa/pyproject.toml");
        t.Put("r/b/pubspec.yaml");
        t.Put("r/solta/nota.txt");                     // no marker, no project below: dropped
        // node_modules, bin and hidden folders are skipped even when they hold markers.
        t.Put("r/node_modules/x/package.json", "{}");
        t.Put("r/bin/y/package.json", "{}");
        t.Put("r/.oculta/package.json", "{}");
        t.Put("r/fundo/d2/d3/package.json", "{}");     // depth 3: inspected
        t.Put("r/longe/d2/d3/d4/package.json", "{}");  // depth 4: not reached
        var tree = ProjectScanner.Scan(t.P("r"), 3)!;

        Assert.Equal("r", tree.Name);
        Assert.False(tree.IsProject);
        // Leaves first, by name ignoring case; then folders with children.
        Assert.Equal(["b", "lib", "web", "fundo", "grupo"], tree.Children.Select(c => c.Name));
        var grupo = tree.Children.Single(c => c.Name == "grupo");
        Assert.Equal(["alfa", "Zeta"], grupo.Children.Select(c => c.Name));
        Assert.All(grupo.Children, c => Assert.True(c.IsProject));
        Assert.Equal(t.P("r/grupo/alfa"), grupo.Children[0].Path);

        // Pre-order, root included when it is a project.
        t.Put("r/.git/HEAD");
        var withRoot = ProjectScanner.Scan(t.P("r"), 3)!;
        // With .git present the root is a project. Only project nodes are listed, in pre-order, so
        // "fundo" and "d2" are absent but "d3" keeps their place.
        Assert.Equal(["r", "b", "lib", "web", "d3", "alfa", "Zeta"], ProjectFiles.Projects(withRoot).Select(p => p.Name));
    }

    [Fact]
    public void ProjectFiles_SkillsPluginsFirstLine()
    {
        using var t = new Scratch();
        t.Put("p/.claude/skills/revisar/SKILL.md");
        t.Put("p/.claude/skills/Bau/SKILL.md");
        t.Put("p/.claude/skills/sem-arquivo/README.md");
        t.Put("p/.claude/skills/.oculta/SKILL.md");
        Assert.Equal(["Bau", "revisar"], ProjectFiles.Skills(t.P("p")));
        Assert.Empty(ProjectFiles.Skills(t.P("nada")));

        t.Put("p/.claude/settings.json", """{"model":"x","enabledPlugins":{"a@m":true,"b@m":false,"c@m":"true"}}""");
        // Only entries that are JSON true count; the string "true" does not.
        Assert.Equal(["a@m"], ProjectFiles.Plugins(t.P("p")));
        var states = ProjectFiles.ReadPluginStates(t.P("p"), out var error);
        Assert.Null(error);
        Assert.Equal([new PluginState("a@m", true), new PluginState("b@m", false), new PluginState("c@m", false)], states);

        // A missing settings file is not an error.
        Assert.Empty(ProjectFiles.ReadPluginStates(t.P("nada"), out error));
        Assert.Null(error);
        // An enabledPlugins that is not an object counts as unreadable, just like bad JSON.
        foreach (var bad in new[] { "{nope", "[]", """{"enabledPlugins":[]}""" })
        {
            t.Put("q/.claude/settings.json", bad);
            Assert.Empty(ProjectFiles.ReadPluginStates(t.P("q"), out error));
            Assert.Equal("não deu para ler os plugins do .claude\\settings.json", error);
        }

        Assert.Null(ProjectFiles.FirstLine(t.P("p")));
        // Blank lines and "---" are skipped; the heading marks and surrounding spaces are trimmed.
        t.Put("p/CLAUDE.md", "\n---\n   \n## Loja Online \nresto\n");
        Assert.Equal("Loja Online", ProjectFiles.FirstLine(t.P("p")));
    }

    [Fact]
    public void NewProject_ValidateName_Rules()
    {
        // Windows device names are refused in any case and with any extension, as are names ending
        // in a dot or a space, and control characters.
        foreach (var bad in new[] { "", "  ", "a/b", "a\\b", "a:b", "a*", "a\u0001b", ".", "..", "app.", "app ", "CON", "nul.txt", "Com1", "lpt9.log" })
            Assert.NotNull(NewProject.ValidateName(bad));
        // Device names match only the whole name, so "console" and "com10" pass.
        foreach (var ok in new[] { "app", "loja-online", "console", "com10", "v1.2" })
            Assert.Null(NewProject.ValidateName(ok));
    }

    [Fact]
    public void NewProject_Validate_ParentMissing_TargetExists()
    {
        using var t = new Scratch();
        Assert.NotNull(NewProject.Validate(t.P("falta"), "app"));
        t.Sub("emp/pasta");
        t.Put("emp/arquivo");
        // An existing folder and an existing file are both refused.
        Assert.NotNull(NewProject.Validate(t.P("emp"), "pasta"));
        Assert.NotNull(NewProject.Validate(t.P("emp"), "arquivo"));
        Assert.NotNull(NewProject.Validate(t.P("emp"), "a|b"));
        Assert.Null(NewProject.Validate(t.P("emp"), "novo"));
    }

    [Fact]
    public void NewProject_Create_FolderAndGitInit()
    {
        using var t = new Scratch();
        t.Sub("emp");
        var r = NewProject.Create(t.P("emp"), "app", null);
        Assert.Equal(new NewProjectResult(t.P("emp/app"), true, null), r);
        Assert.True(Directory.Exists(t.P("emp/app/.git")));
        // The .git made by Create is enough for the scanner to count the folder as a project.
        Assert.True(ProjectScanner.Scan(t.P("emp"), 3)!.Children.Single().IsProject);

        // Existing folder: an error and nothing touched.
        var again = NewProject.Create(t.P("emp"), "app", null);
        Assert.Null(again.Path);
        Assert.NotNull(again.Error);

        // Git missing or failing: the folder stays, GitOk false, no error.
        var noGit = NewProject.Create(t.P("emp"), "b", t.P("nao-existe/git"));
        Assert.Equal(new NewProjectResult(t.P("emp/b"), false, null), noGit);
        Assert.True(Directory.Exists(t.P("emp/b")));
        // A git command that exits non-zero also leaves the folder in place, with GitOk false.
        var failing = NewProject.Create(t.P("emp"), "c", "false");
        Assert.Equal(new NewProjectResult(t.P("emp/c"), false, null), failing);
    }

    [Fact]
    public void ProjectOverview_OwnInheritedNoTeam()
    {
        using var t = new Scratch();
        string[] roots = [t.P("emp")];
        t.Put("emp/.claude/agents/orquestrador.md", Scratch.Orchestrator);
        t.Put("emp/loja/.claude/agents/dev.md", "---\nname: dev\ndescription: D\n---\n\nx\n");
        t.Put("emp/crm/.claude/agents/orquestrador.md", Scratch.Orchestrator);
        t.Put("emp/crm/CLAUDE.md", "# CRM\n");

        var own = ProjectOverview.Read(t.P("emp/crm"), roots);
        Assert.Equal(TeamSource.Propria, own.TeamSource);
        Assert.True(own.ApprovesPlan);
        Assert.Equal(["orquestrador"], own.TeamAgents.Select(a => a.Def.Name));
        // Agents in crm's own team folder are team agents and are not listed again as project
        // agents.
        Assert.Empty(own.ProjectAgents);     // the team folder is not read twice
        Assert.Equal("CRM", own.ClaudeMdStart);

        var inherited = ProjectOverview.Read(t.P("emp/loja"), roots);
        Assert.Equal(TeamSource.Herdada, inherited.TeamSource);
        Assert.Equal(t.P("emp"), inherited.TeamDir);
        // loja's own dev agent does not make it a team, so it inherits the team of emp and lists
        // dev as a project agent.
        Assert.Equal(["dev"], inherited.ProjectAgents.Select(a => a.Def.Name));
        Assert.Equal(t.P("emp/loja/.claude/agents/dev.md"), inherited.ProjectAgents[0].Path);

        var none = ProjectOverview.Read(t.Sub("fora"), roots);
        Assert.Equal(TeamSource.Nenhuma, none.TeamSource);
        Assert.Null(none.TeamDir);
        Assert.Empty(none.Errors);
    }

    [Fact]
    public void ProjectOverview_Memory_NewestFirst_Limit_Plans()
    {
        using var t = new Scratch();
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // 101 notes one minute apart, plus a plan a day later, make 102 files. Newest first puts
        // the plan ahead, and the two oldest notes fall past the limit.
        for (var i = 0; i < 101; i++)
            File.SetLastWriteTimeUtc(t.Put($"p/memoria/n{i:000}.md", "x"), start.AddMinutes(i));
        File.SetLastWriteTimeUtc(t.Put("p/memoria/planos/plano.md", "xx"), start.AddDays(1));
        var info = ProjectOverview.Read(t.P("p"), []);
        Assert.Equal(102, info.MemoryTotal);
        Assert.Equal(ProjectOverview.MemoryLimit, info.Memory.Count);
        Assert.Equal(Path.Combine("planos", "plano.md"), info.Memory[0].RelativePath);
        Assert.True(info.Memory[0].IsPlan);
        // Length is the file size: "xx" is 2 bytes.
        Assert.Equal(2, info.Memory[0].Length);
        Assert.Equal("n100.md", info.Memory[1].RelativePath);
        Assert.False(info.Memory[1].IsPlan);
        Assert.DoesNotContain(info.Memory, m => m.RelativePath is "n000.md" or "n001.md");
    }

    [Fact]
    public void ProjectOverview_TeamSkillsPlugins_ProjectWins_TeamErrorSuffixed()
    {
        using var t = new Scratch();
        t.Put("emp/.claude/agents/orquestrador.md", Scratch.Orchestrator);
        t.Put("emp/.claude/skills/DEV/SKILL.md");
        t.Put("emp/.claude/skills/doc/SKILL.md");
        t.Put("emp/.claude/settings.json", "{ruim");
        t.Put("emp/p/.claude/skills/dev/SKILL.md");
        t.Put("emp/p/.claude/settings.json", """{"enabledPlugins":{"x@m":false}}""");
        t.Put("emp/p/skills-lock.json", "{}");
        var info = ProjectOverview.Read(t.P("emp/p"), [t.P("emp")]);
        // The project's "dev" replaces the team's "DEV" regardless of case. Project entries come
        // before team entries.
        Assert.Equal([new OverviewSkill("dev", FileOrigin.Projeto), new OverviewSkill("doc", FileOrigin.Equipe)], info.Skills);
        Assert.Equal([new OverviewPlugin("x@m", false, FileOrigin.Projeto)], info.Plugins);
        // A team settings error gets the "da equipe" suffix and does not stop the project settings
        // from being read.
        Assert.Equal(["não deu para ler os plugins do .claude\\settings.json da equipe"], info.Errors);
        Assert.True(info.HasSkillsLock);

        t.Put("emp/.claude/settings.json", """{"enabledPlugins":{"X@M":true,"y@m":true}}""");
        info = ProjectOverview.Read(t.P("emp/p"), [t.P("emp")]);
        // The project's false for x@m wins over the team's X@M true, matched regardless of case.
        Assert.Equal([new OverviewPlugin("x@m", false, FileOrigin.Projeto), new OverviewPlugin("y@m", true, FileOrigin.Equipe)], info.Plugins);
    }

    [Fact]
    public void CompanyOverview_GroupsByTeam_RootFirst_WithoutTeam()
    {
        using var t = new Scratch();
        Assert.False(CompanyOverview.Read(t.P("falta"), [t.P("falta")]).Found);

        t.Put("emp/.claude/agents/orquestrador.md", Scratch.Orchestrator);
        t.Put("emp/crm/.git/HEAD");
        t.Put("emp/crm/.claude/agents/orquestrador.md", Scratch.Orchestrator);
        var onlyOwn = CompanyOverview.Read(t.P("emp"), [t.P("emp")]);
        // The root team comes first even when no project resolves to it.
        Assert.Equal([t.P("emp"), t.P("emp/crm")], onlyOwn.Teams.Select(x => x.Dir));
        Assert.True(onlyOwn.Teams[0].IsRoot);
        Assert.Empty(onlyOwn.Teams[0].Projects);
        Assert.Equal(["orquestrador"], onlyOwn.Teams[0].Agents.Select(a => a.Def.Name));

        t.Put("emp/api/package.json", "{}");
        t.Put("emp/web/package.json", "{}");
        var info = CompanyOverview.Read(t.P("emp"), [t.P("emp")]);
        Assert.Equal([t.P("emp"), t.P("emp/crm")], info.Teams.Select(x => x.Dir));
        // api and web have no team of their own, so they resolve to the root team; crm has its
        // own.
        Assert.Equal(["api", "web"], info.Teams[0].Projects.Select(p => p.Name));
        Assert.Equal(["crm"], info.Teams[1].Projects.Select(p => p.Name));
        Assert.False(info.Teams[1].IsRoot);
        Assert.Empty(info.WithoutTeam);

        t.Put("solo/a/package.json", "{}");
        var loose = CompanyOverview.Read(t.P("solo"), [t.P("solo")]);
        Assert.Empty(loose.Teams);
        Assert.Equal(["a"], loose.WithoutTeam.Select(p => p.Name));
    }

    [Fact]
    public void ProjectsReport_ExactText_MissingRootPlaceholder()
    {
        using var t = new Scratch();
        var emp = t.P("emp");
        var app = t.P("emp/app");
        t.Put("emp/.claude/agents/orquestrador.md", Scratch.Orchestrator);
        t.Put("emp/.claude/skills/Dev/SKILL.md");
        t.Put("emp/CLAUDE.md", "# Empresa X\n");
        t.Put("emp/app/.git/HEAD");
        t.Put("emp/app/.claude/skills/dev/SKILL.md");
        t.Put("emp/app/.claude/settings.json", """{"enabledPlugins":{"a@m":true,"b@m":false}}""");
        t.Put("solo/s/package.json", "{}");
        var missing = t.P("falta");
        // Roots are reported in the order given. A missing root gets a placeholder line, and the
        // team's Dev skill merges into the project's dev.
        var text = ProjectsReport.Build([emp, t.P("solo"), missing]);
        Assert.Equal(
            $"# emp — {emp}\n- app — {app}\n  equipe: {emp} (aprova o plano: sim) — orquestrador: Coordena\n" +
            "  skills: dev · plugins: a@m\n  CLAUDE.md: Empresa X\n\n" +
            $"# solo — {t.P("solo")}\n- s — {t.P("solo/s")}\n  equipe: nenhuma (o /configure monta)\n  skills: (nenhuma) · plugins: (nenhum)\n\n" +
            $"# falta — {missing}\n(pasta não encontrada)\n", text);
    }

    [Fact]
    public void ProjectEdits_SetPlugin_RemoveLockEntry()
    {
        var set = ProjectEdits.SetPlugin("""{"model":"opus"}""", "a@m", true);
        // Other keys are kept. The output is indented with two spaces and ends with a newline.
        Assert.Equal("{\n  \"model\": \"opus\",\n  \"enabledPlugins\": {\n    \"a@m\": true\n  }\n}\n", set);
        Assert.Contains("\"b@m\": false", ProjectEdits.SetPlugin(set, "b@m", false));
        Assert.Contains("\"a@m\": true", ProjectEdits.SetPlugin(set, "b@m", false));
        // Blank text is treated as an empty object.
        Assert.Contains("\"a@m\"", ProjectEdits.SetPlugin("  ", "a@m", true));
        Assert.Throws<InvalidOperationException>(() => ProjectEdits.SetPlugin("""{"enabledPlugins":[]}""", "a", true));
        Assert.Throws<InvalidOperationException>(() => ProjectEdits.SetPlugin("{ruim", "a", true));

        var lockText = ProjectEdits.RemoveLockEntry("""{"version":1,"skills":{"a":{"v":1},"b":{"v":2}}}""", "a");
        Assert.Equal("{\n  \"version\": 1,\n  \"skills\": {\n    \"b\": {\n      \"v\": 2\n    }\n  }\n}\n", lockText);
        Assert.Throws<InvalidOperationException>(() => ProjectEdits.RemoveLockEntry("[]", "a"));
    }
}
