using System.Diagnostics;
using System.Text.RegularExpressions;
using WeComMulti.Core.Models;
using WeComMulti.Core.Services;

namespace WeComMulti.Tests;

[Collection("stand-in WeCom instances")]
public sealed class CoreTests
{
    [Fact]
    public async Task Launch_StartsEachRequestedStandInInstance_WithItsProcessId()
    {
        var result = await new WeComLauncher(new CompatService()).LaunchAsync(TestSupport.StandInWeCom, 2, null);
        var pids = result.Details.Select(d => Regex.Match(d, @"进程 (\d+)")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToList();
        try
        {
            Assert.True(result.Success, result.Message);
            Assert.Equal(2, pids.Count);
            Assert.All(pids, pid => Assert.False(Process.GetProcessById(pid).HasExited));
        }
        finally
        {
            foreach (var pid in pids)
                Process.GetProcessById(pid).Kill(true);
        }
    }

    [Fact]
    public async Task Launch_RefusesAFileThatIsNotWXWorkExe()
    {
        var result = await new WeComLauncher(new CompatService()).LaunchAsync(Path.Combine(AppContext.BaseDirectory, "WeComMulti.Core.dll"), 1, null);

        Assert.False(result.Success);
        Assert.Empty(result.Details);
    }

    [Fact]
    public void Check_ReportsAMissingPathWithItsDownloadAction_AndAValidOneAsLaunchable()
    {
        var missing = EnvironmentChecker.Check(Path.Combine(Path.GetTempPath(), "nowhere", "WXWork.exe"));
        var valid = EnvironmentChecker.Check(TestSupport.StandInWeCom);

        var item = missing.Items.Single(i => i.Required);
        Assert.False(missing.CanLaunch);
        Assert.False(item.Ok);
        Assert.Equal("https://work.weixin.qq.com/#indexDownload", item.ActionUrl);
        Assert.True(valid.CanLaunch);
        Assert.All(valid.Items.Where(i => i.Required), i => Assert.True(i.Ok));
    }

    [Fact]
    public void Config_SavesAndLoadsBack_AndACorruptFileGivesDefaults()
    {
        var store = new ConfigStore();
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WeComMulti", "config.json");
        Assert.StartsWith(Path.GetTempPath(), file);

        store.Save(new AppConfig { InstanceCount = 5, WeComPath = TestSupport.StandInWeCom, LogWatchPaths = { "app.log" } });
        var loaded = store.Load();
        File.WriteAllText(file, "{ not json");
        var defaults = store.Load();

        Assert.Equal((5, TestSupport.StandInWeCom, "app.log"), (loaded.InstanceCount, loaded.WeComPath, loaded.LogWatchPaths.Single()));
        Assert.Equal((2, 1, 10, "P0", "auto", "WECOM_AI_DB_DSN"),
            (defaults.InstanceCount, defaults.MinInstanceCount, defaults.MaxInstanceCount, defaults.PrivilegeLevel, defaults.DbProvider, defaults.DbConnectionEnv));
    }

    [Fact]
    public async Task Compat_ComesFromTheUrl_ElseFromTheLocalFile_AlsoForAnUnusableUrl_ElseFromTheDefaults()
    {
        var local = Path.Combine(Directory.CreateTempSubdirectory("wcm-compat-").FullName, "compat.json");
        string url;
        var fromUrl = new CompatService();
        using (TestSupport.Serve(out url, _ => (200, """{ "MutexNames": ["Url.Mutex"], "LaunchDelayMs": 10 }""")))
            await fromUrl.LoadAsync(url + "/compat.json", local);

        var fromFile = new CompatService();
        await fromFile.LoadAsync(url + "/compat.json", local);
        var noScheme = new CompatService();
        await noScheme.LoadAsync("example.com/compat.json", local);
        File.Delete(local);
        var fromDefaults = new CompatService();
        await fromDefaults.LoadAsync(url + "/compat.json", local);

        Assert.Equal(["Url.Mutex"], fromUrl.Data.MutexNames);
        Assert.Equal(["Url.Mutex"], fromFile.Data.MutexNames);
        Assert.Equal(["Url.Mutex"], noScheme.Data.MutexNames);
        Assert.Equal(["Tencent.WeWork.ExclusiveObject", "Tencent.WeWork.ExclusiveObjectInstance1"], fromDefaults.Data.MutexNames);
    }
}
