using System.Text.Json.Nodes;
using Estaleiro.Core.Agents;
using Estaleiro.Core.Claude;
using Estaleiro.Core.Sessions;
using Xunit;

namespace Tests.Core;

public class AgentsTests
{
    /// <summary>
    /// Builds a definition with no model and no extra frontmatter lines, so each test sets only the
    /// fields it checks.
    /// </summary>
    static AgentDefinition Def(string name, string body = "Corpo.", string? tools = null, string description = "D") =>
        new(name, description, null, tools, body, []);

    [Fact]
    public void PersonaStore_ListFindSaveRenameDelete()
    {
        using var t = new Scratch();
        var store = new PersonaStore(t.P("personas"));
        Assert.Empty(store.List());
        // The body carries the memory note for bia's folder, so the rename below can show that
        // path being rewritten to the new folder.
        store.Save(Def("bia", "Oi.\n\n" + PersonaStore.MemoryNote(store.Dir("bia"))));
        // These cover a folder whose file names someone else, a folder with no persona.md, and a
        // file inside the .lixeira trash. Only the first is listed.
        t.Put("personas/ana/persona.md", "---\nname: outro-nome\ndescription: A\n---\n\nTexto\n");
        t.Sub("personas/sem-arquivo");
        t.Put("personas/.lixeira/velha/persona.md", "x");
        // bia was saved first, yet ana comes first: the list is ordered by name, not by creation.
        Assert.Equal(["ana", "bia"], store.List().Select(d => d.Name));
        Assert.Equal("ana", store.Find("ana")!.Name);            // the folder name wins
        Assert.True(Directory.Exists(store.MemoryOf("bia")));
        // Without oldName, a save counts as new and refuses a name already taken.
        Assert.Throws<InvalidOperationException>(() => store.Save(Def("ana")));   // new over an existing one
        Assert.Throws<InvalidOperationException>(() => store.Save(Def("Nome Ruim")));

        t.Put("personas/bia/memoria/nota.md", "lembrar");
        // A rename moves the whole folder, memoria included, and rewrites the memory note in the
        // body to the new folder.
        store.Save(store.Find("bia")! with { Name = "carla" }, oldName: "bia");
        Assert.False(Directory.Exists(store.Dir("bia")));
        Assert.Equal("lembrar", File.ReadAllText(t.P("personas/carla/memoria/nota.md")));
        var carla = store.Find("carla")!;
        Assert.Contains(PersonaStore.MemoryNote(store.Dir("carla")), carla.Body);
        Assert.DoesNotContain(store.Dir("bia"), carla.Body);

        // Delete moves the folder into .lixeira under a name starting with "carla-" and returns
        // that path. The file survives there.
        var dest = store.Delete("carla");
        Assert.StartsWith(Path.Combine(store.Root, ".lixeira", "carla-"), dest);
        Assert.True(File.Exists(Path.Combine(dest, "persona.md")));
        Assert.Equal(["ana"], store.List().Select(d => d.Name));
    }

    [Fact]
    public void PersonaStore_PromoteDemoteImport()
    {
        using var t = new Scratch();
        var store = new PersonaStore(t.P("personas"));
        var sub = t.Put("proj/.claude/agents/revisor.md", "---\nname: revisor\ndescription: Revisa\n---\n\nRevise tudo.\n");
        // Promote copies the body and appends the memory note. The source file stays in place, and
        // a second promote of the same name is refused.
        var promoted = store.Promote(sub);
        Assert.Equal("Revise tudo.\n\n" + PersonaStore.MemoryNote(store.Dir("revisor")), promoted.Body);
        Assert.Equal("Revisa", store.Find("revisor")!.Description);
        Assert.True(File.Exists(sub));
        Assert.Throws<InvalidOperationException>(() => store.Promote(sub));

        // Demote writes <project>/.claude/agents/<name>.md with the memory note stripped. It
        // refuses to overwrite an existing file.
        var demoted = store.Demote("revisor", t.P("outro"));
        Assert.Equal(t.P("outro/.claude/agents/revisor.md"), demoted);
        var back = AgentDefinition.Parse(File.ReadAllText(demoted), "x");
        Assert.Equal("Revise tudo.", back.Body);
        Assert.Throws<InvalidOperationException>(() => store.Demote("revisor", t.P("outro")));

        // Import joins AGENTS.md then CLAUDE.md with a blank line, turns CRLF into LF, and trims
        // trailing newlines. It copies memoria recursively and describes itself by the source
        // folder's name.
        t.Put("fonte/AGENTS.md", "Regra A\r\n");
        t.Put("fonte/CLAUDE.md", "Regra C");
        t.Put("fonte/memoria/sub/m.md", "m");
        var imported = store.Import(t.P("fonte"), "nova");
        Assert.Equal("Importada de fonte", imported.Description);
        Assert.Equal("Regra A\n\nRegra C\n\n" + PersonaStore.MemoryNote(store.Dir("nova")), imported.Body);
        Assert.Equal("m", File.ReadAllText(t.P("personas/nova/memoria/sub/m.md")));
        // A folder with none of the imported files is refused.
        Assert.Throws<InvalidOperationException>(() => store.Import(t.Sub("vazia"), "outra"));
    }

    [Fact]
    public void AgentCatalog_Order_Shadowing_SaveDelete()
    {
        using var t = new Scratch();
        var store = new PersonaStore(t.P("personas"));
        store.Save(Def("ana"));
        store.Save(Def("zeca"));
        var proj = t.P("proj");
        t.Put("proj/.claude/agents/Revisor.md", "---\nname: Revisor\ndescription: P\n---\nx");
        t.Put("proj/.claude/agents/sub/beta.md", "sem frontmatter");
        t.Put("global/revisor.md", "---\nname: revisor\ndescription: G\n---\nx");
        t.Put("global/alfa.md", "---\nname: alfa\ndescription: G\n---\nx");
        // The link key differs in case and the path has a trailing slash, yet ana still matches.
        // zeca is not linked, so it is absent.
        var links = new Dictionary<string, List<string>> { ["ANA"] = [proj + "/"] };
        var all = AgentCatalog.For(proj, t.P("global"), store, links);
        // Order is linked personas, then project agents, then global ones. Project agents include
        // subfolders, and beta takes its name from the file because it has no frontmatter. Within
        // a scope, names compare without case, which puts beta before Revisor. Global revisor is
        // hidden by project Revisor despite the case difference.
        Assert.Equal([("ana", AgentScope.Persona), ("beta", AgentScope.Projeto), ("Revisor", AgentScope.Projeto), ("alfa", AgentScope.Global)],
            all.Select(e => (e.Def.Name, e.Scope)));
        Assert.Equal(store.FileOf("ana"), all[0].Path);

        var dir = AgentCatalog.ProjectAgentsDir(proj);
        // A null old path means new, so an existing file is refused. Passing the old path renames
        // and removes the old file.
        AgentCatalog.SaveSubagent(dir, Def("novo"), null);
        Assert.Throws<InvalidOperationException>(() => AgentCatalog.SaveSubagent(dir, Def("novo"), null));
        AgentCatalog.SaveSubagent(dir, Def("renomeado"), Path.Combine(dir, "novo.md"));
        Assert.False(File.Exists(Path.Combine(dir, "novo.md")));
        Assert.True(File.Exists(Path.Combine(dir, "renomeado.md")));
        AgentCatalog.DeleteSubagent(Path.Combine(dir, "renomeado.md"));
        Assert.False(File.Exists(Path.Combine(dir, "renomeado.md")));
    }

    [Fact]
    public void AgentDefinition_Parse_ToMarkdown_RoundTrip()
    {
        // Covers a BOM, CRLF, a folded description with a blank line, a block list of tools with
        // quotes, model inherit, a trailing comment and an unknown nested key.
        var text = "\uFEFF---\r\nname: rev\r\ndescription: >\r\n  Revisa\r\n\r\n  código\r\ntools:\r\n  - Read\r\n  - 'Grep'\r\nmodel: inherit\r\ncolor: blue # x\r\nhooks:\r\n  a: 1\r\n---\r\n\r\nCorpo\r\n";
        var def = AgentDefinition.Parse(text, "arquivo");
        // The folded lines join with one space, and the tools list becomes comma-joined. inherit
        // reads as no model.
        Assert.Equal(("rev", "Revisa código", null, "Read, Grep", "Corpo"), (def.Name, def.Description, def.Model, def.Tools, def.Body));
        // Unknown keys are kept verbatim, comment and indentation included, in file order.
        Assert.Equal(["color: blue # x", "hooks:", "  a: 1"], def.Extra);
        Assert.Equal(["Read", "Grep"], def.ToolList);
        var md = def.ToMarkdown();
        // Output is LF only with no BOM. Known keys come first, then Extra, then a blank line
        // before the body. Re-parsing reproduces it exactly.
        Assert.Equal("---\nname: rev\ndescription: Revisa código\ntools: Read, Grep\ncolor: blue # x\nhooks:\n  a: 1\n---\n\nCorpo\n", md);
        var again = AgentDefinition.Parse(md, "x");
        Assert.Equal(md, again.ToMarkdown());

        // A colon, quotes and a newline in the description must come back unchanged, so ToMarkdown
        // has to quote it.
        var quoted = def with { Description = "a: b \"c\"\nd" };
        Assert.Equal(quoted.Description, AgentDefinition.Parse(quoted.ToMarkdown(), "x").Description);
        // The description here sits on indented lines below the key, and the quoted model carries
        // a trailing comment that is dropped.
        var below = AgentDefinition.Parse("---\nname: rev\ndescription:\n  Revisa\n  código\nmodel: 'opus' # rápido\ntools: Read\n---\nCorpo", "x");
        Assert.Equal(("Revisa código", "opus", "Read"), (below.Description, below.Model, below.Tools));
        Assert.Empty(below.Extra);
        // With no frontmatter, the name falls back to the given one and the whole text is the
        // body.
        Assert.Equal(("arquivo", "só corpo"), (AgentDefinition.Parse("só corpo", "arquivo").Name, AgentDefinition.Parse("só corpo", "arquivo").Body));
        Assert.True(AgentDefinition.IsValidName("dev-2"));
        Assert.False(AgentDefinition.IsValidName("-dev"));
    }

    [Fact]
    public void AgentFrontmatter_GetSetReplaceBody_Save()
    {
        var text = "---\nname: rev # nome\ndescription: 'Diz: oi'\ntools:\n  - Read\n---\nCorpo\n";
        Assert.Equal("rev", AgentFrontmatter.Get(text, "name"));
        Assert.Equal("Diz: oi", AgentFrontmatter.Get(text, "description"));
        Assert.Null(AgentFrontmatter.Get("sem", "name"));
        // The replaced value keeps its trailing comment. A null value removes the key along with
        // its list lines, the new key goes at the end, and removing an absent key does nothing.
        var set = AgentFrontmatter.Set(text, new Dictionary<string, string?> { ["name"] = "novo", ["tools"] = null, ["model"] = "opus", ["cor"] = null });
        Assert.Equal("---\nname: novo # nome\ndescription: 'Diz: oi'\nmodel: opus\n---\nCorpo\n", set);
        // New lines follow the file's own line ending.
        Assert.Equal("---\r\nname: a\r\nmodel: x\r\n---\r\n", AgentFrontmatter.Set("---\r\nname: a\r\n---\r\n", new Dictionary<string, string?> { ["model"] = "x" }));
        Assert.Throws<InvalidOperationException>(() => AgentFrontmatter.Set("sem", new Dictionary<string, string?>()));

        // A blank line separates the frontmatter from the body. The body's LF becomes the file's
        // CRLF, and trailing blank lines collapse to one newline.
        Assert.Equal("---\r\nname: a\r\n---\r\n\r\nnovo\r\ntexto\r\n", AgentFrontmatter.ReplaceBody("---\r\nname: a\r\n---\r\nvelho\r\n", "novo\ntexto\n\n"));
        Assert.Throws<InvalidOperationException>(() => AgentFrontmatter.ReplaceBody("sem", "x"));

        using var t = new Scratch();
        var f = t.Put("a.md");
        File.WriteAllBytes(f, [0xEF, 0xBB, 0xBF, .. "---\nname: a\n---\nx\n"u8]);
        // The stamp is taken before the first save. That save changes the file, so the same stamp
        // later goes stale.
        var stamp = AgentFrontmatter.StampOf(f);
        AgentFrontmatter.Save(f, s => AgentFrontmatter.ReplaceBody(s, "y"), stamp);
        // The BOM survives the rewrite.
        Assert.Equal([0xEF, 0xBB, 0xBF, .. "---\nname: a\n---\n\ny\n"u8], File.ReadAllBytes(f));
        // The file changed since the stamp: refused, nothing written.
        Assert.Throws<InvalidOperationException>(() => AgentFrontmatter.Save(f, _ => "perdido", stamp));
        Assert.DoesNotContain("perdido", File.ReadAllText(f));
    }

    [Fact]
    public void AgentArgs_RoleAvatarOptions()
    {
        var persona = AgentArgs.Persona(new AgentDefinition("ana", "", "opus", "Read, Grep", "a & b <c>", []), "/p/ana");
        Assert.Equal(("ana", "/p/ana"), (persona.Name, persona.AddDir));
        // An empty description falls back to the name. The prompt goes out unescaped and tools
        // become an array.
        Assert.Equal("""{"ana":{"description":"ana","prompt":"a & b <c>","model":"opus","tools":["Read","Grep"]}}""", persona.AgentsJson);
        Assert.Equal(new AgentArgs("x", null, null), AgentArgs.Subagent("x"));

        // The orquestrador and executor names match without case. Read and Grep alone make
        // Dominio. Any other tool, including Agent(...), or no tools at all gives Outro.
        Assert.Equal(AgentKind.Orquestrador, AgentRole.Of(Def("Orquestrador", tools: "Read")));
        Assert.Equal(AgentKind.Executor, AgentRole.Of(Def("executor")));
        Assert.Equal(AgentKind.Dominio, AgentRole.Of(Def("a", tools: "Read, Grep")));
        Assert.Equal(AgentKind.Outro, AgentRole.Of(Def("a", tools: "Read, Edit")));
        Assert.Equal(AgentKind.Outro, AgentRole.Of(Def("a", tools: "Read, Agent(x)")));
        Assert.Equal(AgentKind.Outro, AgentRole.Of(Def("a")));

        var approving = Def("orquestrador", "Plano.\n" + Teams.ApprovalMarker, "Read, AskUserQuestion");
        // Renaming a role agent is an error, even a case-only rename. So is dropping
        // AskUserQuestion from an approving orchestrator.
        Assert.NotNull(AgentRole.CheckSave(Def("executor"), Def("executor2")).Error);
        Assert.NotNull(AgentRole.CheckSave(approving, approving with { Name = "Orquestrador" }).Error);
        Assert.NotNull(AgentRole.CheckSave(approving, approving with { Tools = "Read" }).Error);
        // Trailing whitespace alone passes with neither error nor warning.
        Assert.Equal(new SaveCheck(null, null), AgentRole.CheckSave(approving, approving with { Body = approving.Body + "\n  " }));
        // An orchestrator without the approval marker saves with a warning, as does moving the
        // marker to the start.
        Assert.NotNull(AgentRole.CheckSave(Def("orquestrador"), Def("orquestrador")).Warning);
        Assert.NotNull(AgentRole.CheckSave(approving, approving with { Body = Teams.ApprovalMarker + "\nDepois" }).Warning);
        Assert.Equal(new SaveCheck(null, null), AgentRole.CheckSave(Def("a"), Def("b")));

        // The avatar ignores surrounding spaces and case. A seed overrides the name.
        Assert.Equal(AgentAvatar.For("Ana", null), AgentAvatar.For(" ana ", null));
        Assert.Equal(AgentAvatar.For("x", "semente"), AgentAvatar.For("y", "semente"));
        var a = AgentAvatar.For("qualquer", null);
        Assert.InRange(a.Hue, 0, 359);
        Assert.InRange(a.Shape, 0, 5);
        Assert.InRange(AgentAvatar.NewSeed().Length, 6, 8);

        // Null and inherit map to 0, names are trimmed and match without case, and unknown names
        // give -1. For effort, blank is 0 and inherit is -1.
        Assert.Equal([0, 0, 3, -1], new[] { null, "inherit", " Opus ", "gpt" }.Select(AgentOptions.ModelPosition));
        Assert.Equal([0, -1, 5, 1], new[] { " ", "inherit", "max", "LOW" }.Select(AgentOptions.EffortPosition));
    }

    [Fact]
    public void Teams_RootOf_DirFor_Read_CommonParent()
    {
        using var t = new Scratch();
        string[] roots = [t.P("emp"), t.P("emp/sub")];
        // The deepest root containing the path wins, and a trailing separator still matches.
        Assert.Equal(t.P("emp/sub"), Teams.RootOf(t.P("emp/sub/x"), roots));
        Assert.Equal(t.P("emp"), Teams.RootOf(t.P("emp/x/"), roots));
        Assert.Null(Teams.RootOf(t.P("emp2/x"), roots));    // same prefix, other folder

        t.Put("top/.claude/agents/orquestrador.md", Scratch.Orchestrator);
        t.Put("top/emp/.claude/agents/orquestrador.md", Scratch.Orchestrator);
        t.Put("top/emp/a/.claude/agents/orquestrador.md", "---\nname: orquestrador\ntools: Read\n---\n" + Teams.ApprovalMarker);
        t.Put("top/emp/a/.claude/agents/dev.md", "---\nname: Dev\n---\nx");
        string[] company = [t.P("top/emp")];
        // DirFor walks up to the nearest folder whose agents hold an orchestrator, but never past
        // the company root.
        Assert.Equal(t.P("top/emp/a"), Teams.DirFor(t.P("top/emp/a/b/c"), company));
        Assert.Equal(t.P("top/emp"), Teams.DirFor(t.P("top/emp/z"), company));
        Assert.Null(Teams.DirFor(t.P("top/x"), company));
        Assert.Null(Teams.DirFor(t.P("emp/sub/x"), roots));   // root without a team; above it does not count

        var team = Teams.Read(t.P("top/emp/a"))!;
        // Agent names come from the frontmatter, so dev.md lists as Dev.
        Assert.Equal(["Dev", "orquestrador"], team.Agents.Select(x => x.Name));
        Assert.False(team.ApprovesPlan);                      // marker without AskUserQuestion
        Assert.True(Teams.Read(t.P("top/emp"))!.ApprovesPlan);
        // Approving needs both the marker in the body and the AskUserQuestion tool.
        Assert.False(Teams.ApprovesPlan(Def("orquestrador", "sem marca", "AskUserQuestion")));
        Assert.Null(Teams.Read(t.P("top/emp/z")));

        Assert.Null(Teams.CommonParent([]));
        Assert.Null(Teams.CommonParent(roots));               // Unix paths start with the separator
    }

    [Fact]
    public void PersonaLinks_LinkUnlinkRenameRemove()
    {
        var map = new Dictionary<string, List<string>>();
        PersonaLinks.Link(map, "Ana", "/x/p/");
        // Paths are normalised, with no trailing slash and .. resolved, so this is the same link.
        // Keys match without case and keep their first spelling.
        PersonaLinks.Link(map, "ana", "/x/q/../p");
        Assert.Equal(["/x/p"], map["Ana"]);
        Assert.True(PersonaLinks.IsLinked(map, "ANA", "/x/p/"));
        Assert.False(PersonaLinks.IsLinked(map, "bia", "/x/p"));
        PersonaLinks.Link(map, "ana", "/x/r");
        PersonaLinks.Rename(map, "ANA", "Bia");
        Assert.Equal(["Bia"], map.Keys);
        PersonaLinks.Unlink(map, "bia", "/x/p");
        Assert.Equal(["/x/r"], map["Bia"]);
        // Unlinking the last path drops the key.
        PersonaLinks.Unlink(map, "bia", "/x/r");
        Assert.Empty(map);
        map["a"] = ["/1"];
        map["A"] = ["/2"];
        // Remove drops every key matching without case.
        PersonaLinks.Remove(map, "a");
        Assert.Empty(map);
    }

    [Fact]
    public void Central_PersonaBadgeUnread()
    {
        using var t = new Scratch();
        var store = new PersonaStore(t.P("personas"));
        var seeded = CentralPersona.Ensure(store);
        Assert.Equal(("central", "opus"), (seeded.Name, seeded.Model));
        Assert.EndsWith(PersonaStore.MemoryNote(store.Dir("central")), seeded.Body);
        store.Save(seeded with { Body = "editado" }, "central");
        Assert.Equal("editado", CentralPersona.Ensure(store).Body);    // seeded once, edits survive
        // Matching needs the flag true. The name matches without case.
        Assert.True(CentralPersona.Is("Central", true));
        Assert.False(CentralPersona.Is("central", false));

        // With the last flag true, a pending question outranks the working status. With it false,
        // nothing shows. A closed session shows nothing.
        Assert.Equal(CentralBadgeKind.EsperaVoce, CentralBadge.Of(SessionStatus.Trabalhando, WaitReason.Pergunta, true));
        Assert.Equal(CentralBadgeKind.EsperaVoce, CentralBadge.Of(SessionStatus.Aguardando, WaitReason.Nenhum, true));
        Assert.Equal(CentralBadgeKind.Trabalhando, CentralBadge.Of(SessionStatus.Trabalhando, WaitReason.Nenhum, true));
        Assert.Equal(CentralBadgeKind.Nenhum, CentralBadge.Of(SessionStatus.Pronta, WaitReason.Nenhum, true));
        Assert.Equal(CentralBadgeKind.Nenhum, CentralBadge.Of(SessionStatus.Aguardando, WaitReason.Plano, false));
        Assert.Equal(CentralBadgeKind.Nenhum, CentralBadge.Of(SessionStatus.Encerrada, WaitReason.Permissao, true));

        static ChatItem I(string id, ChatKind k = ChatKind.Assistant) => new(id, k, "x", null);
        var u = new CentralUnread();
        // A reset only marks items as seen. Later, user messages and items already seen never
        // count.
        Assert.False(u.Push([I("old1"), I("old2")], reset: true));    // replay only marks seen
        Assert.True(u.Push([I("old1"), I("a"), I("u", ChatKind.User), I("b")], reset: false));
        Assert.Equal(2, u.Count);
        Assert.False(u.Push([I("a")], reset: false));
        u.SetOpen(true);
        Assert.Equal(("", false), (u.Label, u.Collapsed));
        u.Push([I("c")], reset: false);                                // seen while open: never counted
        u.SetOpen(false);
        u.Push([I("c"), .. Enumerable.Range(0, 10).Select(i => I("n" + i))], reset: false);
        // Past nine the label caps at "9+".
        Assert.Equal((10, "9+"), (u.Count, u.Label));
    }
}
