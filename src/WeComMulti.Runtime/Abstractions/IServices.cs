/*
 * Declares the contracts the mission runtime is built from; none of them has an implementation
 * here. IMissionEngine turns a source and an intent into a Mission, runs it, and later pauses,
 * resumes, rolls back or fetches it. The other interfaces cover gates, agents for files, SQL and
 * launching, indexing, memory, leases, budget, backup, verification, chat, telemetry, watching,
 * plugins and a watchdog. Several actions report their outcome as an ok flag plus detail text.
 */
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Abstractions;

public interface IMissionEngine
{
    Task<Mission> CreateFromIntentAsync(string source, string intent, CancellationToken ct = default);
    /// <summary>
    /// Synchronous counterpart of CreateFromIntentAsync, taking no cancellation token.
    /// </summary>
    Mission CreateFromIntent(string source, string intent);
    Task<Mission> RunAsync(Mission mission, CancellationToken ct);
    /// <summary>
    /// Pause, resume, rollback and Get address a mission by its id string, while RunAsync takes the
    /// Mission object itself.
    /// </summary>
    Task PauseAsync(string missionId, CancellationToken ct);
    Task ResumeAsync(string missionId, CancellationToken ct);
    Task RollbackAsync(string missionId, CancellationToken ct);
    Mission Get(string missionId);
}

public interface IKernelMap
{
    Task FullRefreshAsync(CancellationToken ct);
    Task IncrementalAsync(IEnumerable<string> touchedFiles, CancellationToken ct);
}

public interface IEvalGate
{
    Task<Services.EvalResult> RefreshAsync(CancellationToken ct = default);
    bool AllowSkillDistill { get; }
    Services.EvalResult? LastResult { get; }
}

public interface IPrivilegeGate
{
    PrivilegeConfig Config { get; }
    PrivilegeLevel EffectiveLevel { get; }
    /// <summary>
    /// Try pattern: the bool gives the decision for a required level and a resource path, and
    /// reason carries accompanying text.
    /// </summary>
    bool TryAuthorize(PrivilegeLevel required, string resourcePath, out string reason);
    string DescribeUpgrade(PrivilegeLevel required);
}

public interface ISiteAgent
{
    Task<(bool ok, string detail)> EditFileAsync(string path, string contentOrPatch, CancellationToken ct);
}

public interface IDbAgent
{
    Task<(bool ok, string detail)> ExecSqlAsync(string sql, bool dryRun, CancellationToken ct);
    Task EnsureSchemaCachedAsync(CancellationToken ct);
}

public interface IWeComLaunchActuator
{
    Task<(bool ok, string detail)> LaunchAsync(string exePath, int count, CancellationToken ct);
}

public interface ICodeIndex
{
    Task RebuildAsync(IEnumerable<string> roots, CancellationToken ct);
    Task RefreshFilesAsync(IEnumerable<string> files, CancellationToken ct);
    Task<IReadOnlyList<string>> SearchAsync(string query, int topK, CancellationToken ct);
}

public interface IMemoryStore
{
    Task UpsertSuccessAsync(MemoryRecord record, CancellationToken ct);
    /// <summary>
    /// A lookup needs both a fingerprint and an intent hash, and the nullable result allows for no
    /// record.
    /// </summary>
    Task<MemoryRecord?> FindAsync(string fingerprint, string intentHash, CancellationToken ct);
}

public interface ISkillDistiller
{
    Task<SkillDraft?> TryDistillAsync(string fingerprint, CancellationToken ct);
}

public interface IFileLease
{
    /// <summary>
    /// Leases are taken under a mission id, which ReleaseAll later uses to drop them together.
    /// </summary>
    bool TryAcquire(string path, string missionId, out string holder);
    void ReleaseAll(string missionId);
}

public interface IBudgetGuard
{
    bool TryConsumeTokens(int tokens, out string reason);
}

public interface IBackupService
{
    /// <summary>
    /// The returned backup id is the value RestoreAsync takes back.
    /// </summary>
    Task<string> CreateBackupAsync(IEnumerable<string> paths, CancellationToken ct);
    Task RestoreAsync(string backupId, CancellationToken ct);
}

public interface IVerifyOrchestrator
{
    Task<(bool ok, string detail)> VerifyAsync(VerifyPlan plan, CancellationToken ct);
}

public interface IChatBridge
{
    Task PushProgressAsync(Mission mission, string message, CancellationToken ct);
    Task PushPrivilegeRequestAsync(Mission mission, PrivilegeLevel need, string howTo, CancellationToken ct);
}

public interface ITelemetryBus
{
    void Publish(string type, IReadOnlyDictionary<string, object?> data);
    /// <summary>
    /// Handlers receive the same type and data pair that Publish sends, and the subscription comes
    /// back as an IDisposable.
    /// </summary>
    IDisposable Subscribe(string typePrefix, Action<string, IReadOnlyDictionary<string, object?>> handler);
}

public interface IProactiveWatcher
{
    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct = default);
}

public interface IPluginRunner
{
    Task<(bool ok, string detail)> InvokeAsync(MissionStep step, CancellationToken ct);
    IReadOnlyList<string> LoadedPluginIds { get; }
    void Reload();
}

public interface IRuntimeWatchdog
{
    void ReportPluginFault(string pluginId, string error);
    IReadOnlyCollection<string> QuarantinedPlugins { get; }
}
