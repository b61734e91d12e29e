using System.Text.Json.Nodes;
using Estaleiro.Core.Accounts;
using Estaleiro.Core.Sessions;
using Estaleiro.Core.Usage;
using Xunit;

namespace Tests.Core;

public class AccountFolderTests : Scratch
{
    string Default => Path.Combine(Tmp, "padrao");
    string Conta => Path.Combine(Tmp, "conta");
    /// <summary>
    /// The manifest lists the files Prepare copied, one relative path per line. Later runs use it
    /// to tell copies apart from the account's own files.
    /// </summary>
    string[] Manifest() => File.ReadAllLines(Path.Combine(Conta, ".estaleiro-copias"));

    [Fact]
    public void Prepare_RefusesNestedAccountFolder()
    {
        Sub("padrao");
        var nested = Path.Combine(Default, "contas", "x");
        // An account folder inside the default folder throws, and so does a folder that contains
        // the default one (Tmp holds padrao). Neither folder is created.
        Assert.Throws<InvalidOperationException>(() => AccountFolder.Prepare(nested, Default, new AccountProfile()));
        Assert.Throws<InvalidOperationException>(() => AccountFolder.Prepare(Tmp, Default, new AccountProfile()));
        Assert.False(Directory.Exists(nested));
        // A sibling sharing the prefix is not nested.
        AccountFolder.Prepare(Default + "-b", Default, new AccountProfile());
    }

    [Fact]
    public void Prepare_CopiesRootMdAndPluginCatalogs_WritesManifest()
    {
        Put("padrao/CLAUDE.md", "# eu");
        Put("padrao/plugins/installed_plugins.json", "{}");
        Put("padrao/plugins/known_marketplaces.json", "{}");
        // With the default profile, root .md files and the two plugin catalogs are copied, and
        // nothing is linked.
        var r = AccountFolder.Prepare(Conta, Default, new AccountProfile());
        Assert.Empty(r.Linked);
        Assert.Equal(3, r.Copied.Count);
        Assert.Equal("# eu", File.ReadAllText(Path.Combine(Conta, "CLAUDE.md")));
        Assert.True(File.Exists(Path.Combine(Conta, "plugins", "known_marketplaces.json")));
        Assert.Equal(["CLAUDE.md", Path.Combine("plugins", "installed_plugins.json"), Path.Combine("plugins", "known_marketplaces.json")], Manifest());
        // Same bytes: nothing copied again, manifest unchanged.
        Assert.Empty(AccountFolder.Prepare(Conta, Default, new AccountProfile()).Copied);
        Assert.Equal(3, Manifest().Length);
    }

    [Fact]
    public void Prepare_DeletesCopiedMdWhoseSourceVanished_KeepsAccountsOwnFiles()
    {
        var gone = Put("padrao/VAI.md", "x");
        Put("padrao/FICA.md", "y");
        AccountFolder.Prepare(Conta, Default, new AccountProfile());
        // MEU.md was made by the account and is not in the manifest, so removing VAI.md's source
        // must leave it alone.
        Put("conta/MEU.md", "da conta");
        File.Delete(gone);
        // Removed holds full paths inside the account folder.
        var r = AccountFolder.Prepare(Conta, Default, new AccountProfile());
        Assert.Equal([Path.Combine(Conta, "VAI.md")], r.Removed);
        Assert.True(File.Exists(Path.Combine(Conta, "MEU.md")));
        Assert.True(File.Exists(Path.Combine(Conta, "FICA.md")));
        Assert.Equal(["FICA.md"], Manifest());
    }

    [Fact]
    public void Prepare_PluginsLocaisOff_RemovesCopiedCatalogs()
    {
        Put("padrao/plugins/installed_plugins.json", "{}");
        AccountFolder.Prepare(Conta, Default, new AccountProfile());
        var own = Put("conta/plugins/known_marketplaces.json", "{\"meu\":1}");
        // Turning plugins off removes only the catalogs listed in the manifest. The account's own
        // known_marketplaces.json survives.
        var r = AccountFolder.Prepare(Conta, Default, new AccountProfile { PluginsLocais = false });
        Assert.Equal([Path.Combine(Conta, "plugins", "installed_plugins.json")], r.Removed);
        Assert.True(File.Exists(own));
        Assert.Empty(Manifest());
    }
}

public class ClaudeJsonTests : Scratch
{
    static JsonObject Load(string f) => JsonNode.Parse(File.ReadAllText(f))!.AsObject();

    [Fact]
    public void Sync_CopiesUserMcpServersAndProjectKeys()
    {
        // Only the user mcpServers and selected project keys such as hasTrustDialogAccepted are
        // mirrored. Project history and other top-level keys stay out.
        var root = Put("root.json", """{"mcpServers":{"a":{"command":"x"}},"projects":{"/p":{"hasTrustDialogAccepted":true,"history":[1]}},"outro":1}""");
        var conta = Put("conta.json", """{"oauthAccount":{"accountUuid":"u"}}""");
        Assert.True(ClaudeJson.Sync(root, conta));
        var l = Load(conta);
        Assert.Equal("x", (string?)l["mcpServers"]!["a"]!["command"]);
        Assert.True((bool)l["projects"]!["/p"]!["hasTrustDialogAccepted"]!);
        Assert.Null(l["projects"]!["/p"]!["history"]);
        Assert.Null(l["outro"]);
        Assert.Equal("u", (string?)l["oauthAccount"]!["accountUuid"]);
        // Sync writes through conta + ".estaleiro.tmp" and must leave no such file behind.
        Assert.False(File.Exists(conta + ".estaleiro.tmp"));
    }

    [Fact]
    public void Sync_RemovesWhatTheMirrorBroughtAndRootDropped_KeepsAccountEntries()
    {
        var root = Put("root.json", """{"mcpServers":{"a":{},"b":{}},"projects":{"/p":{"allowedTools":["x"]}}}""");
        var conta = Put("conta.json", """{"mcpServers":{"meu":{}},"projects":{"/p":{"mine":1}}}""");
        ClaudeJson.Sync(root, conta);
        // The root drops server "a" and the project's allowedTools. The mirror removes only what
        // it brought, and keeps "meu" and "mine", which came from the account.
        File.WriteAllText(root, """{"mcpServers":{"b":{}}}""");
        Assert.True(ClaudeJson.Sync(root, conta));
        var l = Load(conta);
        Assert.Equal(["meu", "b"], l["mcpServers"]!.AsObject().Select(p => p.Key));
        Assert.Null(l["projects"]!["/p"]!["allowedTools"]);
        Assert.Equal(1, (int)l["projects"]!["/p"]!["mine"]!);
        // The root drops every server: only the account's own stays.
        File.WriteAllText(root, "{}");
        ClaudeJson.Sync(root, conta);
        Assert.Equal(["meu"], Load(conta)["mcpServers"]!.AsObject().Select(p => p.Key));
    }

    [Fact]
    public void Sync_NoAccountFile_FalseWritesNothing()
    {
        var root = Put("root.json", """{"mcpServers":{"a":{}}}""");
        var conta = Path.Combine(Tmp, "conta.json");
        // A missing account file gives false and is not created. Broken root JSON also gives
        // false, and no file is added or left behind.
        Assert.False(ClaudeJson.Sync(root, conta));
        Assert.False(ClaudeJson.Sync(Put("bad.json", "{"), Put("c2.json", "{}")));
        Assert.Equal(["bad.json", "c2.json", "root.json"], Directory.GetFiles(Tmp).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Trust_SetsHasTrustDialogAccepted_ForwardSlashKey()
    {
        var f = Put("c.json", """{"projects":{"C:/x/y":{"allowedTools":[]}}}""");
        // Project keys use forward slashes, so the backslash path matches "C:/x/y". The other
        // project keys are kept.
        Assert.True(ClaudeJson.Trust(f, @"C:\x\y"));
        var p = Load(f)["projects"]!["C:/x/y"]!;
        Assert.True((bool)p["hasTrustDialogAccepted"]!);
        Assert.NotNull(p["allowedTools"]);
        Assert.False(ClaudeJson.Trust(Path.Combine(Tmp, "none.json"), "/x"));
    }

    [Fact]
    public void Identity_NeedsUuidOrEmail()
    {
        // An identity needs a uuid or an email. organizationType alone, broken JSON or a missing
        // file all give null.
        Assert.Equal(new AccountIdentity("u", "a@b", "team"), ClaudeJson.Identity(Put("a.json",
            """{"oauthAccount":{"accountUuid":"u","emailAddress":"a@b","organizationType":"team"}}""")));
        Assert.Equal(new AccountIdentity(null, "a@b", null), ClaudeJson.Identity(Put("b.json", """{"oauthAccount":{"emailAddress":"a@b"}}""")));
        Assert.Null(ClaudeJson.Identity(Put("c.json", """{"oauthAccount":{"organizationType":"team"}}""")));
        Assert.Null(ClaudeJson.Identity(Put("d.json", "{")));
        Assert.Null(ClaudeJson.Identity(Path.Combine(Tmp, "none.json")));
    }
}

public class AccountIdentitiesTests
{
    static Account A(string n, string? uuid = null, bool ativa = true) => new() { Nome = n, Pasta = "/c/" + n, AccountUuid = uuid, Ativa = ativa };

    [Fact]
    public void Check_FirstReadingRecordsUuid_ChangedUuidDeactivates_ReturnsName()
    {
        // a has no uuid, so the first reading is stored. b had "old" and reads "new", so b is
        // deactivated and keeps "old". c matches and stays active.
        var a = A("a"); var b = A("b", "old"); var c = A("c", "same");
        var off = AccountIdentities.Check([a, b, c], x => x.Nome == "c" ? "same" : "new");
        Assert.Equal(["b"], off);
        Assert.Equal("new", a.AccountUuid);
        Assert.True(a.Ativa);
        Assert.False(b.Ativa);
        Assert.Equal("old", b.AccountUuid);
        Assert.True(c.Ativa);
        // Already inactive: not reported again.
        Assert.Empty(AccountIdentities.Check([b], _ => "new"));
    }

    [Fact]
    public void Check_NullReadingChangesNothing_DefaultNeverChecked()
    {
        var a = A("a", "u");
        var d = Account.Default();
        d.AccountUuid = "x";
        // A null reading means nothing could be read, so nothing changes. The default account is
        // never checked, even with a different uuid.
        Assert.Empty(AccountIdentities.Check([a, d], x => x.IsDefault ? "other" : null));
        Assert.True(a.Ativa);
        Assert.True(d.Ativa);
        Assert.Equal("u", a.AccountUuid);
        // The default is always usable. Any other account needs a reading equal to its stored
        // uuid.
        Assert.True(AccountIdentities.IsUsable(d, _ => null));
        Assert.False(AccountIdentities.IsUsable(a, _ => null));
        Assert.True(AccountIdentities.IsUsable(a, _ => "u"));
    }

    [Fact]
    public void AccountIdentities_Reactivate_AlignsUuid()
    {
        var a = A("a", "old", ativa: false);
        // Reactivate with null keeps the stored uuid. With a value it adopts that value, so the
        // next Check with the same reading leaves the account active.
        AccountIdentities.Reactivate(a, null);
        Assert.True(a.Ativa);
        Assert.Equal("old", a.AccountUuid);
        AccountIdentities.Reactivate(a, "new");
        Assert.Equal("new", a.AccountUuid);
        Assert.Empty(AccountIdentities.Check([a], _ => "new"));
    }
}

public class AccountSettingsTests : Scratch
{
    /// <summary>
    /// The port 7340 and the key "K3Y" must appear in every generated command.
    /// </summary>
    static JsonObject Json(Account a) => JsonNode.Parse(AccountSettings.Json(a, 7340, "K3Y"))!.AsObject();

    [Fact]
    public void Json_HasCollectorHooksAndStatusLine()
    {
        // The nine events and the command shapes are CollectorSettings' own test; here, the wiring: curl.exe, port, key.
        var j = Json(Account.Default());
        var stop = (string)j["hooks"]!["Stop"]![0]!["hooks"]![0]!["command"]!;
        Assert.Equal("\"curl.exe\" -s --data-binary @- -H \"Authorization: Bearer K3Y\" \"http://127.0.0.1:7340/hook/Stop?tab=$ESTALEIRO_TAB\"", stop);
        Assert.Contains("/statusline?tab=$ESTALEIRO_TAB&pid=$CLAUDE_PID\"", (string)j["statusLine"]!["command"]!);
    }

    [Fact]
    public void Json_ProfileFlagsWrittenOnlyWhenOff()
    {
        // With the profile flags on, the three keys are left out. The Compartilhada profile writes
        // them; note that disableClaudeAiConnectors is true when connectors are off.
        var on = Json(Account.Default());
        Assert.Null(on["syncClaudeAiSkills"]);
        Assert.Null(on["syncClaudeAiPlugins"]);
        Assert.Null(on["disableClaudeAiConnectors"]);
        var off = Json(new Account { Nome = "x", Pasta = "/c/x", Perfil = AccountProfile.Compartilhada() });
        Assert.False((bool)off["syncClaudeAiSkills"]!);
        Assert.False((bool)off["syncClaudeAiPlugins"]!);
        Assert.True((bool)off["disableClaudeAiConnectors"]!);
    }

    [Fact]
    public void Json_NonDefault_ExcludesUserClaudeMd_ForwardSlashes()
    {
        // The default account gets no excludes. Other accounts exclude the user-level CLAUDE.md,
        // written with forward slashes.
        Assert.Null(Json(Account.Default())["claudeMdExcludes"]);
        var ex = (string)Json(new Account { Nome = "x", Pasta = "/c/x" })["claudeMdExcludes"]![0]!;
        Assert.EndsWith("/.claude/CLAUDE.md", ex);
        Assert.DoesNotContain('\\', ex);
    }

    [Fact]
    public void MergeIntoAccount_UserKeysWinExceptStatusLine()
    {
        // The first argument is the account text and the second the user text. User keys win,
        // except statusLine, which stays the account's; keys only the account has are kept.
        var m = JsonNode.Parse(AccountSettings.MergeIntoAccount(
            """{"model":"a","statusLine":{"command":"conta"},"meu":1}""",
            """{"model":"b","statusLine":{"command":"user"},"env":{"X":"é"}}"""))!;
        Assert.Equal("b", (string?)m["model"]);
        Assert.Equal("conta", (string?)m["statusLine"]!["command"]);
        Assert.Equal(1, (int)m["meu"]!);
        Assert.Equal("é", (string?)m["env"]!["X"]);
    }

    [Fact]
    public void MergeIntoAccount_InvalidJsonIsEmptyObject()
    {
        // Invalid or non-object JSON on either side counts as {}, and two blank inputs give "{}".
        Assert.Equal("b", (string?)JsonNode.Parse(AccountSettings.MergeIntoAccount("{", """{"model":"b"}"""))!["model"]);
        Assert.Equal("a", (string?)JsonNode.Parse(AccountSettings.MergeIntoAccount("""{"model":"a"}""", "[1]"))!["model"]);
        Assert.Equal("{}", AccountSettings.MergeIntoAccount("", "  "));
    }

    [Fact]
    public void WriteText_ReplacesWhole_NoTmpLeft()
    {
        var f = Path.Combine(Tmp, "s", "settings.json");
        // The longer text goes in first, so a write that changed the file in place could leave its
        // tail behind. The folder "s" does not exist yet.
        AccountSettings.WriteText(f, "a longer first text");
        AccountSettings.Write(f, Account.Default(), 1, "k");
        Assert.Contains("\"hooks\"", File.ReadAllText(f));
        Assert.Equal(["settings.json"], Directory.GetFiles(Path.GetDirectoryName(f)!).Select(Path.GetFileName));
    }
}

public class RotationTests
{
    static readonly DateTimeOffset Now = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Default limits: five-hour use must go above 90 and week use above 85 to count as exhausted,
    /// so 90 and 85 exactly do not.
    /// </summary>
    static readonly RotationLimits Limits = new();
    static UsageSnapshot U(double five, double week, double resetH = 1, double weekResetH = 24) =>
        new(null, null, new Quota(five, Now.AddHours(resetH)), new Quota(week, Now.AddHours(weekResetH)), Now);
    static Account A(string n, bool ativa = true) => new() { Nome = n, Pasta = "/c/" + n, Ativa = ativa };

    [Fact]
    public void IsExhausted_StrictlyAboveLimit_PassedResetReadsZero()
    {
        Assert.False(Rotation.IsExhausted(U(90, 85), Limits, Now));
        Assert.True(Rotation.IsExhausted(U(90.1, 0), Limits, Now));
        Assert.True(Rotation.IsExhausted(U(0, 85.1), Limits, Now));
        Assert.False(Rotation.IsExhausted(null, Limits, Now));
        // A reset in the past, or exactly at now, makes that window read as zero use, so 100/100
        // is not exhausted.
        Assert.False(Rotation.IsExhausted(U(100, 100, resetH: -1, weekResetH: 0), Limits, Now));
    }

    [Fact]
    public void Next_SkipsInactiveUnusableExhausted_LowestWeekWins_TieKeepsOrder()
    {
        // The key "C" is used for account "c". "e" winning below shows that c had data, so the
        // lookup ignores case.
        var book = new Dictionary<string, UsageSnapshot>
        {
            ["off"] = U(0, 0), ["cheia"] = U(95, 1), ["semtoken"] = U(0, 0), ["b"] = U(10, 40), ["C"] = U(10, 20), ["d"] = U(0, 20),
        };
        List<Account> all = [A("off", false), A("cheia"), A("semtoken"), A("b"), A("c"), A("d")];
        // "off" is inactive, "cheia" is exhausted (95 > 90) and "semtoken" fails the predicate. c
        // and d tie at week 20, and c comes first in the list.
        Assert.Equal("c", Rotation.Next(all, book, Limits, Now, a => a.Nome != "semtoken")!.Nome);
        // Without data an account counts as unused and wins.
        Assert.Equal("e", Rotation.Next([.. all, A("e")], book, Limits, Now, a => a.Nome != "semtoken")!.Nome);
        // With no active account under the limits, Next gives null. The predicate argument may be
        // left out.
        Assert.Null(Rotation.Next([A("off", false), A("cheia")], book, Limits, Now));
    }

    [Fact]
    public void FirstReset_EarliestAmongExhausted_LaterOfBothWindows()
    {
        var book = new Dictionary<string, UsageSnapshot>
        {
            ["a"] = U(95, 90, resetH: 1, weekResetH: 5), // both exhausted: the later reset, 5 h
            ["b"] = U(95, 10, resetH: 3),                 // only five hour: 3 h
            ["c"] = U(10, 10, resetH: 0.5),               // not exhausted
            ["z"] = U(95, 10, resetH: 0.25),              // inactive
        };
        // a counts at 5 h (the later of its two resets) and b at 3 h. c is not exhausted and z is
        // inactive despite 0.25 h, so the earliest is 3 h.
        Assert.Equal(Now.AddHours(3), Rotation.FirstReset([A("a"), A("b"), A("c"), A("z", false)], book, Limits, Now));
        Assert.Null(Rotation.FirstReset([A("c")], book, Limits, Now));
    }

    [Fact]
    public void MarkLimitHit_KeepsFutureReset_ElseNowPlusOneHour()
    {
        // A limit hit sets five-hour use to 100. A future reset is kept, a passed reset becomes
        // now + 1 h, and week use is untouched.
        var kept = Rotation.MarkLimitHit(U(40, 7, resetH: 2), Now);
        Assert.Equal(new Quota(100, Now.AddHours(2)), kept.FiveHour);
        Assert.Equal(7, kept.Week!.UsedPct);
        Assert.Equal(new Quota(100, Now.AddHours(1)), Rotation.MarkLimitHit(U(40, 7, resetH: -2), Now).FiveHour);
        Assert.Equal(new UsageSnapshot(null, null, new Quota(100, Now.AddHours(1)), null, Now), Rotation.MarkLimitHit(null, Now));
    }

    [Fact]
    public void ForLogin_ExcludesDefault_AcceptsInactive_ResolveNeedsActive()
    {
        var d = Account.Default();
        List<Account> all = [d, A("X", false), A("y")];
        // ForLogin never returns the default, matches names ignoring case, and accepts an inactive
        // account. Resolve refuses inactive X, and ActiveOf falls back to the default.
        Assert.Null(Rotation.ForLogin(all, "padrão"));
        Assert.Equal("X", Rotation.ForLogin(all, "x")!.Nome);
        Assert.Null(Rotation.Resolve(all, "x"));
        Assert.Equal(d, Rotation.ActiveOf(all, "x"));
        Assert.Equal("y", Rotation.ActiveOf(all, "Y").Nome);
    }
}

public class SwapGuardTests
{
    static readonly DateTimeOffset T = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void CanSwap_OncePer60s()
    {
        // Swaps are at least 60 s apart: at 59 s a swap is refused, at 60 s it is allowed.
        var g = new SwapGuard();
        Assert.True(g.CanSwap(T));
        g.Swapped(T, midTurn: false);
        Assert.False(g.CanSwap(T.AddSeconds(59)));
        Assert.True(g.CanSwap(T.AddSeconds(60)));
    }

    [Fact]
    public void TakeContinue_OnlySessionStart_Within2Min_Once()
    {
        var g = new SwapGuard();
        g.Swapped(T, midTurn: true);
        // A mid-turn swap arms a continue. Only SessionStart takes it (Stop leaves it armed),
        // within 2 minutes inclusive, and only once.
        Assert.False(g.TakeContinue("Stop", T));
        Assert.True(g.TakeContinue("SessionStart", T.AddMinutes(2)));
        Assert.False(g.TakeContinue("SessionStart", T.AddMinutes(2)));
        g.Swapped(T, midTurn: true);
        Assert.False(g.TakeContinue("SessionStart", T.AddMinutes(3)));
        g.Swapped(T, midTurn: true);
        // CancelContinue disarms it, and so does a later swap that is not mid-turn.
        g.CancelContinue();
        Assert.False(g.TakeContinue("SessionStart", T));
        g.Swapped(T, midTurn: true);
        g.Swapped(T, midTurn: false);
        Assert.False(g.TakeContinue("SessionStart", T));
    }

    [Fact]
    public void Input_PasteOpensDraft_EnterOrCtrlCCloses_ArrowKeeps_IdleReady10s()
    {
        var g = new SwapGuard();
        Assert.True(g.IdleReady(T));
        // The CR inside a bracketed paste does not submit, so the draft stays open. An arrow key
        // keeps it open too.
        g.Input("\u001b[200~colado\r", T);
        Assert.False(g.IdleReady(T.AddSeconds(30)));
        g.Input("\u001b[A", T);
        Assert.False(g.IdleReady(T.AddSeconds(30)));
        // A plain CR submits. Idle is ready 10 s after the last input, not 9.
        g.Input("\r", T);
        Assert.False(g.IdleReady(T.AddSeconds(9)));
        Assert.True(g.IdleReady(T.AddSeconds(10)));
        g.Input("ab", T);
        Assert.False(g.IdleReady(T.AddSeconds(30)));
        // Ctrl-C closes a typed draft, and so does Submitted.
        g.Input("\u0003", T);
        Assert.True(g.IdleReady(T.AddSeconds(10)));
        g.Input("x", T);
        g.Submitted();
        Assert.True(g.IdleReady(T.AddSeconds(10)));
    }

    [Fact]
    public void ShouldSwapAfterStop_OnlyConcluida()
    {
        Assert.True(SwapGuard.ShouldSwapAfterStop(SessionStatus.Concluida));
        foreach (var s in new[] { SessionStatus.Pronta, SessionStatus.Trabalhando, SessionStatus.Aguardando, SessionStatus.Encerrada })
            Assert.False(SwapGuard.ShouldSwapAfterStop(s));
    }
}

public class AccountOrderTests
{
    [Fact]
    public void AccountOrder_MoveTo_KeepsDefaultFirst()
    {
        var d = Account.Default();
        Account a = new() { Nome = "a", Pasta = "a" }, b = new() { Nome = "b", Pasta = "b" }, c = new() { Nome = "c", Pasta = "c" };
        // The default is forced first and b lands right after it. Names match ignoring case, and
        // indexes are clamped (99 to the end, -5 to the start).
        Assert.Equal([d, b, a, c], AccountOrder.MoveTo([a, d, b, c], "B", 0));
        Assert.Equal([d, b, c, a], AccountOrder.MoveTo([d, a, b, c], "a", 99));
        Assert.Equal([d, a, c, b], AccountOrder.MoveTo([d, a, b, c], "b", 2));
        Assert.Equal([b, a, c], AccountOrder.MoveTo([a, b, c], "b", -5));
        // An unknown name leaves the list as it was.
        Assert.Equal([a, d], AccountOrder.MoveTo([a, d], "zz", 0));
    }

    [Fact]
    public void AccountFolders_FolderName_Suffixes()
    {
        // The name is lower-cased and accents are dropped. Runs of other characters become one
        // hyphen and the ends are trimmed. A name with no letters gives "conta". Taken names
        // compare ignoring case, so "Trabalho" gets suffix 3.
        Assert.Equal("sao-joao-conta", AccountFolders.FolderName("  São--João / Conta! ", []));
        Assert.Equal("conta", AccountFolders.FolderName("!!!", []));
        Assert.Equal("trabalho-3", AccountFolders.FolderName("Trabalho", ["trabalho", "TRABALHO-2"]));
    }
}

public class OrgPolicyTests : Scratch
{
    [Fact]
    public void OrgPolicy_Read_EmptyWhenNoFiles()
    {
        Assert.True(OrgPolicy.Read(Tmp).IsEmpty);
        Assert.True(OrgPolicy.Read(Path.Combine(Tmp, "none")).IsEmpty);
    }

    [Fact]
    public void Read_BadJson_NeverThrows()
    {
        Put("plugins/synced/m/manifest.json", "{");
        Put("remote-settings.json", "[");
        Put("policy-limits.json", "nope");
        Assert.True(OrgPolicy.Read(Tmp).IsEmpty);
        // A wrong-typed restrictions array and a numeric notice are ignored, just like broken
        // JSON.
        File.WriteAllText(Path.Combine(Tmp, "policy-limits.json"), """{"restrictions":[],"monitoring_notice":3}""");
        Assert.True(OrgPolicy.Read(Tmp).IsEmpty);
    }

    [Fact]
    public void Read_PluginManifests_RequiredBeatsOptional_NotAvailableLeftOut()
    {
        // Names compare ignoring case across manifests, so "required" in m1 beats "available" for
        // "B". not_available is dropped, nameless entries are skipped, and the unknown "what"
        // counts as optional.
        Put("plugins/synced/m1/manifest.json", """{"plugins":[{"name":"b","installationPreference":"required"},{"name":"a"},{"name":"n","installationPreference":"not_available"},{"x":1}]}""");
        Put("plugins/synced/m2/manifest.json", """{"plugins":[{"name":"B","installationPreference":"available"},{"name":"c","installationPreference":"what"}]}""");
        var p = OrgPolicy.Read(Tmp);
        Assert.Equal(["b"], p.RequiredPlugins);
        Assert.Equal(["a", "c"], p.AccountPlugins);
    }

    [Fact]
    public void Read_SyncedSkills_SkillFolderNames()
    {
        Sub("skills/synced/mk/pdf");
        Sub("skills/synced/mk2/Docx");
        Sub("skills/synced/.oculto/x");
        Put("skills/synced/mk/arquivo.md");
        // Skill names are the folder names two levels under skills/synced. Dot folders and plain
        // files are skipped, and the result is sorted.
        Assert.Equal(["Docx", "pdf"], OrgPolicy.Read(Tmp).AccountSkills);
    }

    [Fact]
    public void Read_RemoteSettings_TopLevelKeysSorted()
    {
        Put("remote-settings.json", """{"permissions":{"deny":[]},"model":"x","env":{}}""");
        Assert.Equal(["env", "model", "permissions"], OrgPolicy.Read(Tmp).ManagedSettings);
    }

    [Fact]
    public void Read_PolicyLimits_OnlyAllowedFalse_NoticeText()
    {
        // Only a boolean allowed:false counts; the string "false" does not. The shown names lose
        // "allow_" and turn underscores into spaces.
        Put("policy-limits.json", """{"restrictions":{"allow_remote_bridge":{"allowed":false},"web_fetch":{"allowed":false},"x":{"allowed":true},"y":{"allowed":"false"}},"monitoring_notice":"vigiado"}""");
        var p = OrgPolicy.Read(Tmp);
        Assert.Equal(["remote bridge", "web fetch"], p.Restrictions);
        Assert.Equal("vigiado", p.MonitoringNotice);
        Assert.False(p.IsEmpty);
    }
}
