using System.Diagnostics;
using Velopack;
using WeComMulti.App.Services;
using WeComMulti.Core.Models;
using WeComMulti.Core.Services;

namespace WeComMulti.Tests;

[Collection("stand-in WeCom instances")]
public sealed class AppTests
{
    [Fact]
    public async Task AiRuntimeHost_StartsInLocalMode_AtTheConfiguredLevel_AlsoAfterAStartWithTheChatBridge()
    {
        await using var host = new AiRuntimeHost();
        var log = new List<string>();
        host.Start(new AppConfig { ChatBridgeEnabled = true, ChatApiBase = $"http://127.0.0.1:{TestSupport.FreePort()}", ChatSlug = "demo", ChatEmbedToken = "t" }, _ => { });
        Assert.Contains("聊天桥已接", host.Status);

        host.Start(new AppConfig { PrivilegeLevel = "p2" }, log.Add);

        Assert.StartsWith("AI 运行中 · P2 · 本地模式 · 插件 ", host.Status);
        Assert.Contains(host.Status, log);
        Assert.NotNull(host.Plugins);
    }

    [Fact]
    public async Task LaunchMission_AMissingPathEndsInTheEnginesRefusal_AndOnceThereTheSamePathStartsTheStandIns()
    {
        await using var host = new AiRuntimeHost();
        host.Start(new AppConfig(), _ => { });
        var launcher = new WeComLauncher(new CompatService());
        var exe = Path.Combine(Directory.CreateTempSubdirectory("wcm-launch-").FullName, "WXWork.exe");

        var refused = await host.RunLaunchMissionAsync(launcher, exe, 1, null);
        File.Copy(TestSupport.StandInWeCom, exe);
        var message = await host.RunLaunchMissionAsync(launcher, exe, 2, null);
        var running = Process.GetProcessesByName("WXWork.exe");
        foreach (var p in running) p.Kill(true);

        Assert.Contains("WeComLaunch 路径无效", refused);
        Assert.Equal("已启动 2 个企业微信。", message);
        Assert.Equal(2, running.Length);
    }

    [Fact]
    public async Task UpdateService_AnswersWithoutAUrl_AndForAPortableRun()
    {
        VelopackApp.Build().Run(); // as Program.Main does before the window starts
        var update = new UpdateService();

        Assert.StartsWith("未配置更新地址", await update.CheckAndUpdateAsync("", applyIfFound: false));
        Assert.StartsWith("当前为开发/便携运行", await update.CheckAndUpdateAsync("http://127.0.0.1:9/releases", applyIfFound: false));
    }
}
