using System.Text.RegularExpressions;
using Estaleiro;
using Estaleiro.Accounts;
using Estaleiro.Core.Accounts;
using Estaleiro.Core.State;
using Estaleiro.Core.Usage;
using Estaleiro.Shell;
using Estaleiro.Sidebar;
using Xunit;

// Namespace Tests, not Tests.Estaleiro: a Tests.Estaleiro namespace would hide the root Estaleiro
// namespace from every other Tests.* file that names Estaleiro.Core.… in full.
namespace Tests;

public class EstaleiroShellTests
{
    [Fact]
    public void SingleInstance_SecondLaunchForwardsArgs()
    {
        // A fresh Guid makes the forwarded arguments unique to this run.
        var g = Guid.NewGuid().ToString();
        var first = SingleInstance.TryAcquire([]);
        Assert.NotNull(first);
        var got = new TaskCompletionSource<string[]>();
        // The listener is left running; the test waits on the TaskCompletionSource instead.
        _ = first.ListenAsync(a => got.TrySetResult(a));
        // A second acquire while the first is held returns null, and its arguments go to the first
        // one's listener.
        Assert.Null(SingleInstance.TryAcquire(["--focus", g]));
        Assert.True(got.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(["--focus", g], got.Task.Result);
        first.Dispose();   // on the thread that acquired the mutex
    }

    [Fact]
    public void FocusArg_ReadsGuidAfterFlag()
    {
        var g = Guid.NewGuid();
        // "--focus" is found anywhere in the list, and the argument after it must parse as a Guid.
        // A bare Guid, a missing value or a non-Guid all give null.
        Assert.Equal(g, SingleInstance.FocusArg(["--atualizar", "--focus", g.ToString()]));
        Assert.Null(SingleInstance.FocusArg([g.ToString()]));
        Assert.Null(SingleInstance.FocusArg(["--focus"]));
        Assert.Null(SingleInstance.FocusArg(["--focus", "abc"]));
    }
}

public class EstaleiroStateTests
{
    [Fact]
    public void Errors_Log_ConcurrentBlocksStayWhole()
    {
        // This is the app's real log and may already hold entries, so only the bytes appended
        // after start are checked.
        var file = Path.Combine(AppPaths.Root, "erros.log");
        long start = File.Exists(file) ? new FileInfo(file).Length : 0;
        var tag = Guid.NewGuid().ToString("N");
        // Sixteen parallel writers: each block must come out whole, as timestamp and tag, then the
        // exception, then a blank line.
        Parallel.For(0, 16, i => Errors.Log($"t{i}-{tag}", new Exception($"x{i}-{tag}")));
        using var stream = File.OpenRead(file);
        stream.Seek(start, SeekOrigin.Begin);
        var text = new StreamReader(stream).ReadToEnd();
        for (int i = 0; i < 16; i++)
            Assert.Matches(new Regex($@"^\d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d t{i}-{tag}\nSystem.Exception: x{i}-{tag}\n\n", RegexOptions.Multiline), text);
    }
}

public class EstaleiroAccountRuntimeTests : IDisposable
{
    readonly string _tmp = Directory.CreateTempSubdirectory("est").FullName;
    readonly JsonStore<AppSettings> _settings;
    readonly JsonStore<AppState> _state;

    public EstaleiroAccountRuntimeTests()
    {
        // A second account whose folder holds a Claude identity, so it is usable for rotation.
        var folder = Directory.CreateDirectory(Path.Combine(_tmp, "b")).FullName;
        // A minimal identity: oauthAccount.accountUuid is all the file holds.
        File.WriteAllText(Path.Combine(folder, ".claude.json"), """{ "oauthAccount": { "accountUuid": "u-b" } }""");
        _settings = new JsonStore<AppSettings>(Path.Combine(_tmp, "config.json"));
        // Only "b" is listed in Contas; "padrão" is still the account Rotate starts from.
        _settings.Update(s => s.Contas = [new Account { Nome = "b", Pasta = folder }]);
        _state = new JsonStore<AppState>(Path.Combine(_tmp, "estado.json"));
    }

    public void Dispose() => Directory.Delete(_tmp, true);

    AccountRuntime With(double defaultFiveHour)
    {
        var now = DateTimeOffset.Now;
        // Only "padrão" has usage: a five-hour quota at the given percent, resetting in two hours.
        _state.Update(s => s.Uso = new() { ["padrão"] = new UsageSnapshot(null, null, new Quota(defaultFiveHour, now.AddHours(2)), null, now) });
        return new AccountRuntime(_settings, _state, 7340, "k");
    }

    [Fact]
    public void AccountRuntime_KeepsActiveUntilExhausted()
    {
        // At 80% the active account is kept, while 95% counts as exhausted, so the cutoff lies
        // between the two.
        Assert.Equal("padrão", With(80).Rotate().Nome);
        Assert.Equal("padrão", _settings.Read().ContaAtiva);
    }

    [Fact]
    public void AccountRuntime_RotatesPastExhausted()
    {
        var rt = With(95);
        bool changed = false;
        rt.Changed += () => changed = true;
        Assert.Equal("b", rt.Rotate().Nome);
        Assert.Equal("b", _settings.Read().ContaAtiva);
        Assert.True(changed);
    }

    [Fact]
    public void AccountRuntime_LimitHitSavesBook()
    {
        var rt = With(10);
        rt.Record("b", new UsageSnapshot(null, null, null, new Quota(5, DateTimeOffset.Now.AddDays(3)), DateTimeOffset.Now));
        rt.LimitHit("padrão");
        // A fresh store on the same file checks what reached disk, not the runtime's memory.
        var saved = new JsonStore<AppState>(Path.Combine(_tmp, "estado.json")).Read().Uso;
        // LimitHit pins the five-hour quota at 100 and keeps b's recorded weekly 5%.
        Assert.Equal(100, saved["padrão"].FiveHour!.UsedPct);
        Assert.Equal(5, saved["b"].Week!.UsedPct);
        Assert.True(rt.IsExhausted("padrão"));
    }
}

public class EstaleiroQuotaTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.Now;

    [Fact]
    public void QuotaGauge_NoData()
    {
        var g = QuotaGauge.Of("5h", null, Now, weekly: false);
        // No quota gives NaN, not zero, so a missing reading is never drawn as 0% used.
        Assert.True(double.IsNaN(g.Value));
        Assert.Equal("sem dados", g.Left);
    }

    [Fact]
    public void QuotaGauge_Used()
    {
        var q = new Quota(40, Now.AddHours(2));
        var g = QuotaGauge.Of("5h", q, Now, weekly: false);
        Assert.Equal(40, g.Value);
        Assert.Equal(UsageFormat.Percent(q), g.Pct);
        Assert.StartsWith("5h: 40% usado · reset ", g.Tip);
        Assert.Equal("em " + UsageFormat.Left(q, Now), g.Left);
    }

    [Fact]
    public void AccountQuotaRow_NotePriority()
    {
        var g = QuotaGauge.Of("5h", null, Now, false);
        // In the cases shown, the second flag off gives "desativada". With all on it is "no
        // limite". With the third off it is "sessões novas", unless the first is off too, which
        // gives no note.
        Assert.Equal("desativada", new AccountQuotaRow("a", true, false, true, g, g).Note);
        Assert.Equal("no limite", new AccountQuotaRow("a", true, true, true, g, g).Note);
        Assert.Equal("sessões novas", new AccountQuotaRow("a", true, true, false, g, g).Note);
        Assert.Equal("", new AccountQuotaRow("a", false, true, false, g, g).Note);
    }
}
