using Microsoft.Data.Sqlite;
using WeComMulti.Runtime;
using WeComMulti.Runtime.Models;
using WeComMulti.Runtime.Services;
using WeComMulti.Runtime.Tools;

namespace WeComMulti.Tests;

public sealed class MissionEngineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wcm-engine-").FullName;
    private readonly List<string> _chat = new();
    private readonly PlannerEvalGate _eval = new();

    private MissionEngine Engine(PrivilegeLevel level, bool allowShell = false)
    {
        var index = new InMemoryCodeIndex();
        var memory = new FileMemoryStore(_dir);
        var gate = new PrivilegeGate(new PrivilegeConfig { Level = level, AllowShell = allowShell, SourceRoots = { _dir } });
        var db = new SqlDbAgent(new SqlDbAgentOptions { ConnectionString = $"Data Source={Path.Combine(_dir, "test.db")}" });
        return new MissionEngine(gate, new FileBackupService(_dir), new VerifyOrchestrator(), memory, new SkillDistiller(memory, _dir),
            new LoggingChatBridge(_chat.Add), new TelemetryBus(), index, new FileKernelMap(_dir, index), new LocalSiteAgent(), db,
            new FileLeaseService(), new RuleIntentPlanner(), evalGate: _eval);
    }

    private static async Task<Mission> RunAsync(MissionEngine engine, string intent)
        => await engine.RunAsync(await engine.CreateFromIntentAsync("test", intent), CancellationToken.None);

    [Fact]
    public async Task Edit_WritesTheFileAndVerifiesIt()
    {
        var path = Path.Combine(_dir, "ok.py");
        var m = await RunAsync(Engine(PrivilegeLevel.P2), $"/edit {path}\nprint(1)");

        Assert.Equal(MissionState.Completed, m.State);
        Assert.Equal("print(1)", File.ReadAllText(path));
        Assert.Equal("done", m.Steps.Single(s => s.Id == "e1").Status);
    }

    [Fact]
    public async Task Edit_WhoseVerificationFails_IsRestoredFromBackup()
    {
        var path = Path.Combine(_dir, "bad.py");
        File.WriteAllText(path, "x = 1");
        var m = await RunAsync(Engine(PrivilegeLevel.P2), $"/edit {path}\ndef (");

        Assert.Equal("x = 1", File.ReadAllText(path));
        Assert.Contains(m.Logs, l => l.Contains("验证失败"));
    }

    [Fact]
    public async Task Sql_RunsOnSqlite_AndDryRunReadsTheSchema()
    {
        var engine = Engine(PrivilegeLevel.P2);
        var exec = await RunAsync(engine, "/sql create table notes(a int)");
        var dry = await RunAsync(engine, "/sqldry select a from notes");

        Assert.Contains("exec OK", exec.Steps.Single(s => s.Id == "d1").Message);
        Assert.Contains("table notes", dry.Steps.Single(s => s.Id == "d1").Message);
    }

    [Fact]
    public async Task Shell_RunsOnlyWhenAllowedAndOnTheAllowlist()
    {
        var file = Path.Combine(_dir, "app.log");
        File.WriteAllText(file, "first\nlast line\n");

        var off = await RunAsync(Engine(PrivilegeLevel.P2), $"/shell tail -n 1 {file}");
        var outside = await RunAsync(Engine(PrivilegeLevel.P2, allowShell: true), $"/shell cat {file}");
        var run = await RunAsync(Engine(PrivilegeLevel.P2, allowShell: true), $"/shell tail -n 1 {file}");

        Assert.Contains(off.Logs, l => l.Contains("AllowShell=false"));
        Assert.Contains(outside.Logs, l => l.Contains("命令不在 ShellAllowlist: cat"));
        Assert.Equal("last line", run.Steps.Single(s => s.Id == "sh1").Message);
    }

    [Fact]
    public async Task Http_ProbesALoopbackListener()
    {
        using var listener = TestSupport.Serve(out var url, path => (path == "/fail" ? 500 : 200, ""));
        var engine = Engine(PrivilegeLevel.P0);

        var ok = await RunAsync(engine, $"/http {url}/health");
        var failed = await RunAsync(engine, $"/http {url}/fail");

        Assert.StartsWith("HTTP 200", ok.Steps.Single(s => s.Id == "h0").Message);
        Assert.Contains(failed.Logs, l => l.Contains("HTTP 500"));
    }

    [Fact]
    public async Task MissionAboveTheEffectiveLevel_WaitsForPrivilege_AlsoForALaterOrCommentedDestructiveStatement()
    {
        var m = await RunAsync(Engine(PrivilegeLevel.P0), "/sql select 1");
        var later = await RunAsync(Engine(PrivilegeLevel.P2), "/sql select 1; drop table notes");
        var commented = await RunAsync(Engine(PrivilegeLevel.P2), "/sql -- tidy up\ndelete from notes");

        Assert.Equal(MissionState.WaitingPrivilege, m.State);
        Assert.Contains(_chat, l => l.Contains("[PRIVILEGE] need P2"));
        Assert.Equal([MissionState.WaitingPrivilege, MissionState.WaitingPrivilege], new[] { later.State, commented.State });
        Assert.Equal(2, _chat.Count(l => l.Contains("[PRIVILEGE] need P3")));
    }

    [Fact]
    public async Task Memory_IsReadWhole_WhileAnotherMissionSavesIt()
    {
        var memory = new FileMemoryStore(_dir);
        var record = new MemoryRecord { Fingerprint = "f", Summary = new string('x', 1_000_000) };
        await memory.UpsertSuccessAsync(record, CancellationToken.None);

        var saves = Task.Run(async () => { for (var i = 0; i < 100; i++) await memory.UpsertSuccessAsync(record, CancellationToken.None); });
        while (!saves.IsCompleted)
            Assert.NotNull(await memory.FindAsync("f", "", CancellationToken.None));
        await saves;
    }

    [Fact]
    public async Task SecondSuccess_MakesASkillDraft_OnlyWhenTheEvalGatePassed()
    {
        var engine = Engine(PrivilegeLevel.P0);
        static bool Drafted(Mission m) => m.Logs.Any(l => l.Contains("已生成技能草稿"));

        await RunAsync(engine, "整理项目说明");
        Assert.False(Drafted(await RunAsync(engine, "整理项目说明")));

        Assert.True((await _eval.RefreshAsync()).Passed);
        Assert.False(Drafted(await RunAsync(engine, "检查构建脚本")));
        Assert.True(Drafted(await RunAsync(engine, "检查构建脚本")));
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }
}
