using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using WeComMulti.Runtime;
using WeComMulti.Runtime.Chat;
using WeComMulti.Runtime.Services;
using WeComMulti.Stubs;

namespace WeComMulti.Tests;

public sealed class ChatBridgeTests : IDisposable
{
    private readonly StandInServer _server = new(TestSupport.FreePort(), "embed-token");
    private readonly string _dir = Directory.CreateTempSubdirectory("wcm-chat-").FullName;
    private readonly ConcurrentQueue<string> _log = new();

    public ChatBridgeTests() => _server.Start();

    private AltanixChatBridge Bridge(string token) => new(new AltanixOptions
    {
        ApiBase = _server.BaseUrl, Slug = "demo", EmbedToken = token, VisitorId = "wecom_owner_test", VisitorName = "WeComMulti"
    }, _log.Enqueue);

    private RuntimeBootstrap Runtime(AltanixChatBridge bridge) =>
        new RuntimeBootstrap { DataDir = _dir, Log = _log.Enqueue, ChatBridge = bridge }.Build();

    [Fact]
    public async Task OwnerMessages_BecomeMissionsRunInOrder_AnsweredWithTheirResult_AndARestartRunsNoneAgain()
    {
        var bridge = Bridge("embed-token");
        var runtime = Runtime(bridge);
        var loop = new ChatCommandLoop(bridge, runtime.Missions, _log.Enqueue, runtime.Plugins, runtime.PluginRunner);
        await bridge.EnsureSessionAsync(CancellationToken.None);
        loop.Start(TimeSpan.FromMilliseconds(200));

        using var owner = new HttpClient();
        owner.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "embed-token");
        var sessions = $"{_server.BaseUrl}/api/embed/demo/sessions";
        var opened = await owner.PostAsJsonAsync(sessions, new { visitorId = "wecom_owner_test" });
        var messages = $"{sessions}/{(await opened.Content.ReadFromJsonAsync<JsonObject>())!["sessionId"]}/messages";
        async Task<List<string>> AnswersAsync(Func<List<string>, bool> done)
        {
            var texts = new List<string>();
            for (var i = 0; i < 50 && !done(texts); i++)
            {
                await Task.Delay(200);
                var read = await owner.GetFromJsonAsync<JsonObject>(messages + "?after=0");
                texts = read!["messages"]!.AsArray().Where(m => (string)m!["role"]! == "visitor").Select(m => (string)m!["text"]!).ToList();
            }
            return texts;
        }
        await owner.PostAsJsonAsync(messages, new { role = "owner", text = "/pause nope" });
        await owner.PostAsJsonAsync(messages, new { role = "owner", text = "整理项目说明" });
        await owner.PostAsJsonAsync(messages, new { role = "owner", text = "整理测试说明" });

        var texts = await AnswersAsync(t => t.Count(a => a.Contains("结束: Completed")) == 2);
        loop.Stop();
        var restarted = Bridge("embed-token");
        var again = new ChatCommandLoop(restarted, runtime.Missions, _log.Enqueue, runtime.Plugins, runtime.PluginRunner);
        await restarted.EnsureSessionAsync(CancellationToken.None);
        again.Start(TimeSpan.FromMilliseconds(200));
        await owner.PostAsJsonAsync(messages, new { role = "owner", text = "/pause later" });
        var afterRestart = (await AnswersAsync(t => t.Contains("未找到任务 later"))).Skip(texts.Count).ToList();
        again.Stop();

        var ends = texts.Where(t => t.StartsWith("任务 ")).ToList();
        Assert.Contains("未找到任务 nope", texts);
        Assert.Contains(texts, t => t.EndsWith("理解意图与记忆检索"));
        Assert.All(ends, end => Assert.Matches(@"^任务 \w+ 结束: Completed\n索引已刷新$", end));
        Assert.True(texts.IndexOf(ends[0]) < texts.FindIndex(t => t.Contains(ends[1].Split(' ')[1])), "the second mission started before the first ended");
        Assert.Equal(["未找到任务 later"], afterRestart);
    }

    [Fact]
    public async Task ChatOutage_IsLogged_AndDoesNotFailTheMission()
    {
        var runtime = Runtime(Bridge("wrong-token"));

        var m = await runtime.Missions.RunAsync(await runtime.Missions.CreateFromIntentAsync("test", "整理项目说明"), CancellationToken.None);

        Assert.Equal(MissionState.Completed, m.State);
        Assert.Contains(_log, l => l.Contains("聊天桥 HTTP 401"));
    }

    [Fact]
    public async Task LlmPlanner_PlansThroughTheEndpoint_AndFallsBackToTheRulesWhenItFails()
    {
        const string intent = "检查 http://127.0.0.1:9/health 是否正常";
        var llm = new LlmIntentPlanner(new LlmPlannerOptions { Enabled = true, ApiKey = "key", Endpoint = _server.BaseUrl + "/v1/chat/completions" });
        var broken = new LlmIntentPlanner(new LlmPlannerOptions { Enabled = true, ApiKey = "key", Endpoint = _server.BaseUrl + "/v1/missing" }, log: _log.Enqueue);

        var planned = await llm.PlanAsync("test", intent, CancellationToken.None);
        var fallback = await broken.PlanAsync("test", intent, CancellationToken.None);

        Assert.Equal([StepAction.Analyze, StepAction.HttpSmoke], planned.Steps.Select(s => s.Action));
        Assert.Equal("http://127.0.0.1:9/health", planned.Steps[1].Verify.HttpGet);
        Assert.Equal([StepAction.Analyze, StepAction.IndexRefresh], fallback.Steps.Select(s => s.Action));
        Assert.Contains(_log, l => l.Contains("LLM 规划失败，回退规则"));
    }

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }
}
