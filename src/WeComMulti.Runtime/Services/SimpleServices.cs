/*
 * Simple in-process implementations of the runtime's service interfaces. InMemoryCodeIndex holds
 * source text in memory and scores files by how many query terms they contain. FileKernelMap
 * writes its snapshots from that index into JSON files. TelemetryBus delivers events to
 * subscribers whose prefix matches the event type. ProactiveWatcher subscribes to "anomaly."
 * events and turns each one into a mission that it starts without waiting for it. The other
 * classes cover file leases, the daily token budget, plugin fault tracking, chat output and
 * file/database actions.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Services;

public sealed class InMemoryCodeIndex : ICodeIndex
{
    /// <summary>
    /// Maps full file path to file text; path keys ignore case.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);
    public Task RebuildAsync(IEnumerable<string> roots, CancellationToken ct)
    {
        // The index is cleared first, so a search running during a rebuild sees only the files
        // loaded so far.
        _files.Clear();
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var f in Directory.EnumerateFiles(root, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
            {
                ct.ThrowIfCancellationRequested();
                var ext = Path.GetExtension(f).ToLowerInvariant();
                // Only these extensions are indexed by a rebuild; unreadable files are skipped
                // silently.
                if (ext is not (".cs" or ".js" or ".ts" or ".py" or ".md" or ".php" or ".tsx" or ".vue" or ".json")) continue;
                try { _files[f] = File.ReadAllText(f); } catch { }
            }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Adds or replaces the given files whatever their extension; files that no longer exist are
    /// skipped but are not removed from the index.
    /// </summary>
    public Task RefreshFilesAsync(IEnumerable<string> files, CancellationToken ct)
    {
        foreach (var f in files.Where(File.Exists))
            try { _files[f] = File.ReadAllText(f); } catch { }
        return Task.CompletedTask;
    }
    public Task<IReadOnlyList<string>> SearchAsync(string query, int topK, CancellationToken ct)
    {
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Score is the number of query terms found anywhere in the file, ignoring case. For the
        // query "MissionEngine PrivilegeGate", a file containing both scores 2 and one with only
        // the first scores 1. A query with no terms matches nothing. Ties keep the dictionary's
        // order.
        var ranked = _files.Select(kv => (kv.Key, Score: terms.Count(t => kv.Value.Contains(t, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(topK)
            .Select(x => x.Key)
            .ToList();
        return Task.FromResult<IReadOnlyList<string>>(ranked);
    }
}

public sealed class FileKernelMap : IKernelMap
{
    private readonly string _dir;
    private readonly ICodeIndex _index;
    public FileKernelMap(string dataDir, ICodeIndex index) { _dir = Path.Combine(dataDir, "kernel-map"); Directory.CreateDirectory(_dir); _index = index; }
    public async Task FullRefreshAsync(CancellationToken ct)
    {
        var path = Path.Combine(_dir, "modules.json");
        // Overwrites modules.json with a fresh snapshot that includes the top 5 index hits for
        // these two terms.
        var payload = new { UpdatedAt = DateTimeOffset.Now, Notes = "skeleton map; refine by analyzer plugins", Sample = await _index.SearchAsync("MissionEngine PrivilegeGate", 5, ct) };
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }), ct);
    }
    /// <summary>
    /// Appends one JSON line per call, so the file keeps a growing log of touched-file batches.
    /// </summary>
    public async Task IncrementalAsync(IEnumerable<string> touchedFiles, CancellationToken ct)
    {
        var path = Path.Combine(_dir, "incremental.jsonl");
        var line = JsonSerializer.Serialize(new { At = DateTimeOffset.Now, Files = touchedFiles.ToArray() });
        await File.AppendAllTextAsync(path, line + Environment.NewLine, ct);
    }
}

public sealed class NullChatBridge : IChatBridge
{
    public Task PushProgressAsync(Mission mission, string message, CancellationToken ct) => Task.CompletedTask;
    public Task PushPrivilegeRequestAsync(Mission mission, PrivilegeLevel need, string howTo, CancellationToken ct) => Task.CompletedTask;
}

public sealed class LoggingChatBridge : IChatBridge
{
    private readonly Action<string> _log;
    public LoggingChatBridge(Action<string> log) => _log = log;
    /// <summary>
    /// The slice needs a mission Id of at least 8 characters; a shorter one throws.
    /// </summary>
    public Task PushProgressAsync(Mission mission, string message, CancellationToken ct) { _log($"[{mission.Id[..8]} {mission.State}] {message}"); return Task.CompletedTask; }
    public Task PushPrivilegeRequestAsync(Mission mission, PrivilegeLevel need, string howTo, CancellationToken ct) { _log($"[PRIVILEGE] need {need}: {howTo}"); return Task.CompletedTask; }
}

public sealed class LocalSiteAgent : ISiteAgent
{
    /// <summary>
    /// The text is written as-is over the whole file, replacing any existing content; missing
    /// parent folders are created first.
    /// </summary>
    public async Task<(bool ok, string detail)> EditFileAsync(string path, string contentOrPatch, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path)) return (false, "path 为空");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllTextAsync(path, contentOrPatch, ct);
        return (true, "written " + path);
    }
}

public sealed class StubDbAgent : IDbAgent
{
    public Task EnsureSchemaCachedAsync(CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// A dry run succeeds and echoes the SQL; a real run always fails with setup instructions.
    /// </summary>
    public Task<(bool ok, string detail)> ExecSqlAsync(string sql, bool dryRun, CancellationToken ct)
        => dryRun ? Task.FromResult<(bool, string)>((true, "dry-run (stub, 未接库): " + sql))
        : Task.FromResult<(bool, string)>((false, "未配置真实数据库（StubDbAgent）。请设置 WECOM_AI_DB_DSN 或 App/Host 的 connectionString。"));
}

public sealed class FileLeaseService : IFileLease
{
    private readonly ConcurrentDictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);
    public bool TryAcquire(string path, string missionId, out string? holder)
    {
        var p = Path.GetFullPath(path);
        // GetOrAdd is atomic, so only one mission can win a path; a mission asking again for a
        // path it already holds succeeds. Paths are made absolute and compared ignoring case, so
        // different spellings of one file share a lease.
        var owner = _map.GetOrAdd(p, missionId);
        if (owner != missionId) { holder = owner; return false; }
        holder = null; return true;
    }
    public void ReleaseAll(string missionId)
    {
        foreach (var kv in _map.ToArray()) if (kv.Value == missionId) _map.TryRemove(kv.Key, out _);
    }
}

public sealed class BudgetGuard : IBudgetGuard
{
    /// <summary>
    /// _day records which calendar day _used belongs to.
    /// </summary>
    private int _used; private readonly int _dailyLimit; private DateTime _day = DateTime.Today;
    private readonly Lock _lock = new();
    public BudgetGuard(int dailyLimit = 200_000) => _dailyLimit = dailyLimit;
    public bool TryConsumeTokens(int tokens, out string reason) { lock (_lock) {
        // The first call on a new local day resets usage before the check.
        if (_day != DateTime.Today) { _day = DateTime.Today; _used = 0; }
        // A refused request consumes nothing; for example, with 199,000 of 200,000 used, a request
        // for 2,000 is refused and usage stays at 199,000.
        if (_used + tokens > _dailyLimit) { reason = $"Token 日预算不足 ({_used}/{_dailyLimit})，已降级规则模式"; return false; }
        _used += tokens; reason = "ok"; return true;
    } }
}

public sealed class RuntimeWatchdog : IRuntimeWatchdog
{
    /// <summary>
    /// Used as a set: the byte value carries no meaning, and a repeated fault for the same id keeps
    /// a single entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _quarantine = new();
    public IReadOnlyCollection<string> QuarantinedPlugins => _quarantine.Keys.ToArray();
    public void ReportPluginFault(string pluginId, string error) => _quarantine[pluginId] = 1;
}

public sealed class ProactiveWatcher : IProactiveWatcher
{
    private readonly ITelemetryBus _bus;
    private readonly Func<string, string, Mission> _create;
    private readonly Func<Mission, CancellationToken, Task> _run;
    private readonly PrivilegeLevel _autoFixMin;
    private CancellationTokenSource? _cts;
    private IDisposable? _subscription;
    public ProactiveWatcher(ITelemetryBus bus, Func<string, string, Mission> createMission, Func<Mission, CancellationToken, Task> runMission, PrivilegeLevel autoFixMinLevel = PrivilegeLevel.P2)
    { _bus = bus; _create = createMission; _run = runMission; _autoFixMin = autoFixMinLevel; }
    public Task StartAsync(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _subscription?.Dispose();
        // Any previous subscription is disposed first, so calling StartAsync twice does not handle
        // each anomaly twice.
        _subscription = _bus.Subscribe("anomaly.", (type, data) =>
        {
            // The mission intent comes from the event's "intent" value when present and non-null;
            // otherwise the event type itself is used.
            var intent = data.TryGetValue("intent", out var v) ? v?.ToString() ?? type : type;
            var m = _create("watcher", $"auto:{intent}");
            // "mission.suggested" does not start with "anomaly.", so this publish does not
            // re-enter this handler.
            _bus.Publish("mission.suggested", new Dictionary<string, object?> { ["id"] = m.Id, ["intent"] = m.Intent, ["autoFixMin"] = _autoFixMin.ToString() });
            // The mission runs without being awaited, so the bus's publisher is not blocked, and
            // StopAsync cancels running missions through the linked token.
            _ = _run(m, _cts?.Token ?? CancellationToken.None);
        });
        return Task.CompletedTask;
    }
    public Task StopAsync(CancellationToken ct) { _cts?.Cancel(); _subscription?.Dispose(); return Task.CompletedTask; }
}

public sealed class TelemetryBus : ITelemetryBus
{
    private readonly ConcurrentDictionary<Guid, (string Prefix, Action<string, IReadOnlyDictionary<string, object?>> Handler)> _subs = new();
    /// <summary>
    /// Prefix matching ignores case. A handler that throws is skipped, so the remaining subscribers
    /// still get the event.
    /// </summary>
    public void Publish(string type, IReadOnlyDictionary<string, object?> data)
    {
        foreach (var sub in _subs.Values)
            if (type.StartsWith(sub.Prefix, StringComparison.OrdinalIgnoreCase))
                try { sub.Handler(type, data); } catch { }
    }
    public IDisposable Subscribe(string typePrefix, Action<string, IReadOnlyDictionary<string, object?>> handler)
    {
        var id = Guid.NewGuid();
        _subs[id] = (typePrefix, handler);
        // Disposing the returned object removes the subscription; TryRemove makes a second dispose
        // do nothing.
        return new Sub(() => _subs.TryRemove(id, out _));
    }
    private sealed class Sub : IDisposable { private readonly Action _dispose; public Sub(Action dispose) => _dispose = dispose; public void Dispose() => _dispose(); }
}
