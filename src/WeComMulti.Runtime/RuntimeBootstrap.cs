using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;
using WeComMulti.Runtime.Plugins;
using WeComMulti.Runtime.Services;
using WeComMulti.Runtime.Tools;

namespace WeComMulti.Runtime;

/// <summary>Creates each runtime service once and joins them; Build() also starts the log watcher.</summary>
public sealed class RuntimeBootstrap
{
    public static string DefaultDataDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WeComMulti", "runtime");

    public string DataDir { get; init; } = DefaultDataDir();
    public PrivilegeConfig Privilege { get; init; } = new();
    public Action<string>? Log { get; init; }
    /// <summary>Null means local mode: progress goes to Log.</summary>
    public IChatBridge? ChatBridge { get; init; }
    public IDbAgent? DbAgent { get; init; }
    public bool AutoRunSuggestedMissions { get; init; }
    public IWeComLaunchActuator? WeComLaunch { get; init; }
    public LlmPlannerOptions Llm { get; init; } = new();
    public LogWatcherOptions LogWatcher { get; init; } = new();

    public PluginImporter Plugins { get; private set; } = null!;
    public IEvalGate EvalGate { get; private set; } = null!;
    public IProactiveWatcher Watcher { get; private set; } = null!;
    public ICodeIndex CodeIndex { get; private set; } = null!;
    public IKernelMap KernelMap { get; private set; } = null!;
    public IMissionEngine Missions { get; private set; } = null!;
    public IPrivilegeGate Gate { get; private set; } = null!;
    public IPluginRunner PluginRunner { get; private set; } = null!;
    public ProactiveLogWatcher? FileLogWatcher { get; private set; }

    public RuntimeBootstrap Build()
    {
        var log = Log ?? (_ => { });
        var bus = new TelemetryBus();
        Gate = new PrivilegeGate(Privilege);
        CodeIndex = new InMemoryCodeIndex();
        KernelMap = new FileKernelMap(DataDir, CodeIndex);
        var memory = new FileMemoryStore(DataDir);
        EvalGate = new PlannerEvalGate();
        Plugins = new PluginImporter(DataDir);
        PluginRunner = new PluginRunner(Plugins, new RuntimeWatchdog());
        var chat = ChatBridge ?? new LoggingChatBridge(log);
        Missions = new MissionEngine(Gate, new FileBackupService(DataDir), new VerifyOrchestrator(), memory,
            new SkillDistiller(memory, DataDir), chat, bus, CodeIndex, KernelMap, new LocalSiteAgent(),
            DbAgent ?? new StubDbAgent(), new FileLeaseService(), new LlmIntentPlanner(Llm, new BudgetGuard(), log),
            WeComLaunch, PluginRunner, EvalGate);
        Watcher = new ProactiveWatcher(bus, Missions.CreateFromIntent, (m, ct) => RunSuggestedAsync(m, chat, ct));
        FileLogWatcher = new ProactiveLogWatcher(LogWatcher, bus, log);
        FileLogWatcher.Start();
        return this;
    }

    /// <summary>A suggested mission runs by itself only with AutoRunSuggestedMissions on and at least P2.</summary>
    private Task RunSuggestedAsync(Mission mission, IChatBridge chat, CancellationToken ct) =>
        AutoRunSuggestedMissions && Gate.EffectiveLevel >= PrivilegeLevel.P2
            ? Missions.RunAsync(mission, ct)
            : chat.PushProgressAsync(mission, $"巡检建议 {mission.Id}: {mission.Intent}（未自动执行，需开启自动执行且权限≥P2）", ct);
}
