using WeComMulti.Core.Models;
using WeComMulti.Core.Services;
using WeComMulti.Runtime;
using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Chat;
using WeComMulti.Runtime.Models;
using WeComMulti.Runtime.Plugins;
using WeComMulti.Runtime.Services;

namespace WeComMulti.App.Services;

/// <summary>WPF 进程内挂载的 AI 运行时。</summary>
public sealed class AiRuntimeHost : IAsyncDisposable
{
    private readonly DeferredWeComLaunchActuator _wecomActuator = new();
    private AltanixChatBridge? _altanix;
    private ChatCommandLoop? _chatLoop;
    private CancellationTokenSource? _lifetime;

    public RuntimeBootstrap? Runtime { get; private set; }

    public string Status { get; private set; } = "未启动";

    /// <summary>插件导入器（在 WPF 内复用 Runtime.Plugins，避免第二套插件模型）。</summary>
    public PluginImporter? Plugins { get; private set; }

    /// <summary>
    /// Does nothing when the runtime is disabled. Otherwise it stops what a previous start left
    /// running (lifetime token, chat loop and bridge, log watchers) and builds a new runtime.
    /// </summary>
    public void Start(AppConfig config, Action<string> uiLog)
    {
        if (!config.AiRuntimeEnabled)
        {
            Status = "AI Runtime 已关闭";
            return;
        }

        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _chatLoop?.Stop();
        _ = _altanix?.DisposeAsync().AsTask();
        _altanix = null;
        _ = Runtime?.Watcher.StopAsync();
        _ = Runtime?.FileLogWatcher?.DisposeAsync().AsTask();
        _lifetime = new CancellationTokenSource();
        var ct = _lifetime.Token;

        // Parsing ignores case. A missing or unknown level falls back to P0.
        var level = Enum.TryParse<PrivilegeLevel>(config.PrivilegeLevel, true, out var parsedLevel)
            ? parsedLevel
            : PrivilegeLevel.P0;

        // With no configured roots, the executable's directory is indexed.
        var sourceRoots = config.AiSourceRoots.Count > 0
            ? config.AiSourceRoots
            : new List<string> { AppContext.BaseDirectory };

        IChatBridge? bridge = null;
        // The chat bridge is created only when it is enabled and both slug and embed token are
        // non-blank. Otherwise the runtime runs in local mode.
        if (config.ChatBridgeEnabled && !string.IsNullOrWhiteSpace(config.ChatSlug) && !string.IsNullOrWhiteSpace(config.ChatEmbedToken))
        {
            _altanix = new AltanixChatBridge(new AltanixOptions
            {
                ApiBase = string.IsNullOrWhiteSpace(config.ChatApiBase) ? "https://chat.example" : config.ChatApiBase,
                Slug = config.ChatSlug.Trim(),
                EmbedToken = config.ChatEmbedToken.Trim(),
                VisitorId = string.IsNullOrWhiteSpace(config.ChatOwnerVisitorId)
                    ? $"wecom_owner_{Environment.MachineName}"
                    : config.ChatOwnerVisitorId.Trim(),
                VisitorName = "WeComMulti"
            }, uiLog);
            bridge = _altanix;
        }

        var dataDir = RuntimeBootstrap.DefaultDataDir();

        var dbAgent = new SqlDbAgent(new SqlDbAgentOptions
        {
            Provider = string.IsNullOrWhiteSpace(config.DbProvider) ? "auto" : config.DbProvider,
            ConnectionString = config.DbConnectionString,
            ConnectionEnv = string.IsNullOrWhiteSpace(config.DbConnectionEnv) ? "WECOM_AI_DB_DSN" : config.DbConnectionEnv
        }, uiLog);

        var builder = new RuntimeBootstrap
        {
            DataDir = dataDir,
            Privilege = new PrivilegeConfig
            {
                Level = level,
                SuperEnabled = config.PrivilegeSuperEnabled,
                SourceRoots = sourceRoots,
                AllowDb = true,
                AllowShell = config.AllowShell,
                AllowControlWeCom = true
            },
            Log = uiLog,
            ChatBridge = bridge,
            DbAgent = dbAgent,
            AutoRunSuggestedMissions = config.AutoRunSuggestedMissions,
            WeComLaunch = _wecomActuator,
            Llm = new LlmPlannerOptions
            {
                Enabled = config.LlmEnabled,
                Endpoint = config.LlmEndpoint,
                ApiKey = !string.IsNullOrWhiteSpace(config.LlmApiKey)
                    ? config.LlmApiKey
                    : Environment.GetEnvironmentVariable("WECOM_AI_LLM_KEY") ?? "",
                Model = config.LlmModel
            },
            LogWatcher = new LogWatcherOptions
            {
                Enabled = config.LogWatchEnabled,
                LogPaths = config.LogWatchPaths
            }
        };

        Runtime = builder.Build();
        Plugins = Runtime.Plugins;
        // Only the gate refresh is waited for, and it blocks the caller. The four calls after it
        // are started without awaiting and receive the lifetime token.
        Runtime.EvalGate.RefreshAsync(ct).GetAwaiter().GetResult();
        Runtime.Watcher.StartAsync(ct);
        Runtime.CodeIndex.RebuildAsync(sourceRoots, ct);
        Runtime.KernelMap.FullRefreshAsync(ct);
        dbAgent.EnsureSchemaCachedAsync(ct);

        if (_altanix is not null)
        {
            // The command loop exists only when a bridge was created.
            _chatLoop = new ChatCommandLoop(_altanix, Runtime.Missions, uiLog, Runtime.Plugins, Runtime.PluginRunner);
            _chatLoop.Start(TimeSpan.FromSeconds(8));
            _altanix.EnsureSessionAsync(ct);
            Status = $"AI 运行中 · {Runtime.Gate.EffectiveLevel} · 聊天桥已接 · 插件 {Runtime.PluginRunner.LoadedPluginIds.Count}";
        }
        else
        {
            Status = $"AI 运行中 · {Runtime.Gate.EffectiveLevel} · 本地模式 · 插件 {Runtime.PluginRunner.LoadedPluginIds.Count}";
        }
        uiLog(Status);
    }

    public async Task<string> RunLaunchMissionAsync(
        WeComLauncher launcher,
        string exePath,
        int count,
        IProgress<LaunchProgress>? progress,
        CancellationToken ct = default)
    {
        // Without a runtime, the launcher is called directly and no mission is recorded.
        if (Runtime is null)
        {
            // 兜底：直接走原生路径
            var result = await launcher.LaunchAsync(exePath, count, progress, ct);
            return result.Message;
        }

        // Must bind before the mission runs; an unbound actuator fails with "未绑定". Each call
        // replaces the previous launcher and progress.
        _wecomActuator.Bind(launcher, progress);
        var mission = await Runtime.Missions.CreateFromIntentAsync("wecom", $"启动企微多开 count={count} path={exePath}", ct);
        // Replaces any planned steps with a single launch step at P0, which is not replanned: a
        // failed launch ends the mission instead of turning into an analysis.
        mission.Steps =
        [
            new MissionStep
            {
                Id = "w1",
                Role = AgentRole.WeCom,
                Action = StepAction.WeComLaunch,
                RequiredLevel = PrivilegeLevel.P0,
                Inputs =
                {
                    ["path"] = exePath,
                    ["count"] = count.ToString()
                },
                Verify = new VerifyPlan()
            }
        ];
        mission.RequiredLevel = PrivilegeLevel.P0;
        mission.MaxReplan = 0;
        mission = await Runtime.Missions.RunAsync(mission, ct);
        // On Completed, the last step's message or a default is returned. Otherwise it is the last log
        // line, or the state name when there are no logs.
        return mission.State == MissionState.Completed
            ? mission.Steps.LastOrDefault()?.Message ?? "多开完成"
            : mission.Logs.LastOrDefault() ?? mission.State.ToString();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so background tasks see the token before their owners are stopped.
        try { _lifetime?.Cancel(); } catch { }

        _chatLoop?.Stop();
        if (Runtime?.FileLogWatcher is not null) await Runtime.FileLogWatcher.DisposeAsync();
        if (Runtime is not null) await Runtime.Watcher.StopAsync();
        if (_altanix is not null)
        {
            await _altanix.DisposeAsync();
            _altanix = null;
        }
        // The token source is disposed only after everything using it has stopped.
        _lifetime?.Dispose();
        _lifetime = null;
        Runtime = null;
        Plugins = null;
        Status = "已停止";
    }

    /// <summary>
    /// Handed to the bootstrap before any launcher exists; the launcher is supplied later through
    /// Bind.
    /// </summary>
    private sealed class DeferredWeComLaunchActuator : IWeComLaunchActuator
    {
        private WeComLauncher? _launcher;
        private IProgress<LaunchProgress>? _progress;

        public void Bind(WeComLauncher launcher, IProgress<LaunchProgress>? progress)
        {
            _launcher = launcher;
            _progress = progress;
        }

        public async Task<(bool ok, string detail)> LaunchAsync(string exePath, int count, CancellationToken ct)
        {
            if (_launcher is null) return (false, "WeComLauncher 未绑定");
            var result = await _launcher.LaunchAsync(exePath, count, _progress, ct);
            return (result.Success, result.Message);
        }
    }
}
