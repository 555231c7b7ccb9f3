using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using WeComMulti.Runtime;
using WeComMulti.Runtime.Models;
using WeComMulti.Runtime.Services;

namespace WeComMulti.Tests;

public sealed class RuntimeBootstrapTests : IAsyncDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wcm-boot-").FullName;
    private readonly List<RuntimeBootstrap> _runtimes = new();

    private RuntimeBootstrap Build(PrivilegeLevel level, ConcurrentQueue<string> log, bool autoRun = false, string? watchedLog = null)
    {
        var runtime = new RuntimeBootstrap
        {
            DataDir = Path.Combine(_dir, Guid.NewGuid().ToString("N")),
            Privilege = new PrivilegeConfig { Level = level },
            Log = log.Enqueue,
            AutoRunSuggestedMissions = autoRun,
            LogWatcher = new LogWatcherOptions { Enabled = watchedLog is not null, LogPaths = watchedLog is null ? new() : new() { watchedLog }, PollSeconds = 3 }
        }.Build();
        _runtimes.Add(runtime);
        return runtime;
    }

    private static async Task<Mission> RunAsync(RuntimeBootstrap runtime, string intent)
        => await runtime.Missions.RunAsync(await runtime.Missions.CreateFromIntentAsync("test", intent), CancellationToken.None);

    /// <summary>The manifest carries the entry's SHA-256, or the given value.</summary>
    private string PackSampleSum(string? sha256 = null)
    {
        var wcmp = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".wcmp");
        sha256 ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "SampleSum.dll"))));
        using var zip = ZipFile.Open(wcmp, ZipArchiveMode.Create);
        foreach (var file in new[] { "SampleSum.dll", "SampleSum.runtimeconfig.json" })
            zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, file), file);
        using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            w.Write($$"""{ "id": "sample-sum", "version": "1.0.0", "entry": "SampleSum.dll", "sha256": "{{sha256}}" }""");
        return wcmp;
    }

    [Fact]
    public async Task PluginMission_RunsAnImportedWcmp_AndQuarantinesItOnAFault()
    {
        var runtime = Build(PrivilegeLevel.P2, new());
        Assert.Equal("SHA256 校验失败", runtime.Plugins.ImportWcmp(PackSampleSum("00")).Message);
        Assert.True(runtime.Plugins.ImportWcmp(PackSampleSum()).Success);
        runtime.PluginRunner.Reload();
        Assert.Contains("sample-sum", runtime.PluginRunner.LoadedPluginIds);

        var ok = await RunAsync(runtime, "/plugin sample-sum 1 2 3");
        var fault = await RunAsync(runtime, "/plugin sample-sum x");
        var refused = await RunAsync(runtime, "/plugin sample-sum 4");

        Assert.Equal("sum=6 count=3", ok.Steps.Single(s => s.Id == "p0").Message);
        Assert.Contains(fault.Logs, l => l.Contains("已隔离"));
        Assert.DoesNotContain("sample-sum", runtime.PluginRunner.LoadedPluginIds);
        Assert.Contains(refused.Logs, l => l.Contains("插件已隔离: sample-sum"));
    }

    [Fact]
    public async Task ErrorLinesInAWatchedLog_BecomeASuggestedMission_RunOnlyWithAutoRunAndP2()
    {
        var autoLog = new ConcurrentQueue<string>();
        var lowLog = new ConcurrentQueue<string>();
        var autoFile = Path.Combine(_dir, "auto.log");
        var lowFile = Path.Combine(_dir, "low.log");
        File.WriteAllText(autoFile, "");
        File.WriteAllText(lowFile, "");
        await Build(PrivilegeLevel.P2, autoLog, autoRun: true, watchedLog: autoFile).Watcher.StartAsync(CancellationToken.None);
        await Build(PrivilegeLevel.P0, lowLog, autoRun: true, watchedLog: lowFile).Watcher.StartAsync(CancellationToken.None);

        for (var i = 0; i < 20 && !(autoLog.Any(l => l.Contains("Mission 完成")) && lowLog.Any(l => l.Contains("巡检建议"))); i++)
        {
            File.AppendAllText(autoFile, "ERROR a\nERROR b\nException c\n");
            File.AppendAllText(lowFile, "ERROR a\nERROR b\nException c\n");
            await Task.Delay(1000);
        }

        Assert.Contains(autoLog, l => l.Contains("Mission 完成"));
        Assert.Contains(lowLog, l => l.Contains("巡检建议") && l.Contains("auto:日志错误突发"));
        Assert.DoesNotContain(lowLog, l => l.Contains("Mission 完成"));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var r in _runtimes)
        {
            await r.FileLogWatcher!.DisposeAsync();
            await r.Watcher.StopAsync();
        }
        try { Directory.Delete(_dir, true); } catch { }
    }
}
