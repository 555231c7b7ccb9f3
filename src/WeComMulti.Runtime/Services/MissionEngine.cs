using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Services;

public sealed class MissionEngine : IMissionEngine
{
    private readonly IPrivilegeGate _gate;
    private readonly IBackupService _backup;
    private readonly IVerifyOrchestrator _verify;
    private readonly IMemoryStore _memory;
    private readonly ISkillDistiller _skills;
    private readonly IChatBridge _chat;
    private readonly ITelemetryBus _bus;
    private readonly ICodeIndex _index;
    private readonly IKernelMap _kernel;
    private readonly ISiteAgent _site;
    private readonly IDbAgent _db;
    private readonly IFileLease _leases;
    private readonly IIntentPlanner _planner;
    private readonly IWeComLaunchActuator? _wecom;
    private readonly IPluginRunner? _plugins;
    private readonly IEvalGate? _evalGate;
    private readonly ConcurrentDictionary<string, Mission> _missions = new();

    public MissionEngine(
        IPrivilegeGate gate,
        IBackupService backup,
        IVerifyOrchestrator verify,
        IMemoryStore memory,
        ISkillDistiller skills,
        IChatBridge chat,
        ITelemetryBus bus,
        ICodeIndex index,
        IKernelMap kernel,
        ISiteAgent site,
        IDbAgent db,
        IFileLease leases,
        IIntentPlanner planner,
        IWeComLaunchActuator? wecom = null,
        IPluginRunner? plugins = null,
        IEvalGate? evalGate = null)
    {
        _gate = gate; _backup = backup; _verify = verify; _memory = memory;
        _skills = skills; _chat = chat; _bus = bus; _index = index; _kernel = kernel;
        _site = site; _db = db; _leases = leases; _planner = planner;
        _wecom = wecom; _plugins = plugins; _evalGate = evalGate;
    }

    public Mission? Get(string missionId) =>
        _missions.TryGetValue(missionId, out var m) ? m : null;

    public Mission CreateFromIntent(string source, string intent) =>
        CreateFromIntentAsync(source, intent).GetAwaiter().GetResult();

    public async Task<Mission> CreateFromIntentAsync(string source, string intent, CancellationToken ct = default)
    {
        var m = await _planner.PlanAsync(source, intent, ct);
        _missions[m.Id] = m;
        return m;
    }

    public async Task PauseAsync(string missionId, CancellationToken ct)
    {
        var m = Get(missionId);
        if (m is null) return;
        m.State = MissionState.Paused;
        m.UpdatedAt = DateTimeOffset.Now;
        await _chat.PushProgressAsync(m, "已暂停", ct);
    }

    public Task ResumeAsync(string missionId, CancellationToken ct)
    {
        var m = Get(missionId);
        return m is null ? Task.CompletedTask : RunAsync(m, ct);
    }

    public async Task RollbackAsync(string missionId, CancellationToken ct)
    {
        var m = Get(missionId);
        if (m is null) return;
        m.State = MissionState.RollingBack;
        foreach (var step in m.Steps.AsEnumerable().Reverse())
        {
            if (!string.IsNullOrEmpty(step.BackupId))
            {
                await _backup.RestoreAsync(step.BackupId, ct);
                m.Logs.Add($"rollback {step.BackupId}");
            }
        }
        _leases.ReleaseAll(m.Id);
        m.State = MissionState.Cancelled;
        await _chat.PushProgressAsync(m, "已回滚", ct);
    }

    public async Task<Mission> RunAsync(Mission mission, CancellationToken ct)
    {
        _missions[mission.Id] = mission;
        try
        {
            mission.State = MissionState.Understanding;
            await EmitAsync(mission, "理解意图与记忆检索", ct);

            var fp = Hash(mission.Intent);
            var recalled = await _memory.FindAsync(fp, fp, ct);
            if (recalled is not null)
            {
                mission.Logs.Add($"memory hit: {recalled.Summary}");
                await EmitAsync(mission, $"命中历史经验: {recalled.Summary}", ct);
            }

            mission.State = MissionState.Planned;
            mission.RequiredLevel = mission.Steps.Count == 0 ? PrivilegeLevel.P0 : mission.Steps.Max(s => s.RequiredLevel);

            if (!_gate.TryAuthorize(mission.RequiredLevel, "", out var denied))
            {
                mission.State = MissionState.WaitingPrivilege;
                await _chat.PushPrivilegeRequestAsync(mission, mission.RequiredLevel, denied, ct);
                return mission;
            }

            while (mission.StepIndex < mission.Steps.Count)
            {
                ct.ThrowIfCancellationRequested();
                if (mission.State == MissionState.Paused) return mission;

                var step = mission.Steps[mission.StepIndex];
                if (!_gate.TryAuthorize(step.RequiredLevel, step.Inputs.GetValueOrDefault("path") ?? "", out var stepDenied))
                {
                    mission.State = MissionState.WaitingPrivilege;
                    await _chat.PushPrivilegeRequestAsync(mission, step.RequiredLevel, stepDenied, ct);
                    return mission;
                }

                if (step.Inputs.TryGetValue("path", out var leasePath) && !string.IsNullOrEmpty(leasePath))
                {
                    if (!_leases.TryAcquire(leasePath, mission.Id, out var owner))
                    {
                        mission.State = MissionState.Paused;
                        await EmitAsync(mission, $"文件被占用: {leasePath} by {owner}", ct);
                        return mission;
                    }
                }

                mission.State = MissionState.RunningStep;
                await EmitAsync(mission, $"执行 {step.Id} {step.Action}", ct);

                var act = await ActAsync(mission, step, ct);
                if (!act.ok)
                {
                    step.Status = "failed";
                    step.Message = act.message;
                    await FailVerifyOrActAsync(mission, step, act.message, ct);
                    if (mission.State is MissionState.RollingBack or MissionState.Escalated)
                        return mission;
                    continue;
                }

                step.Status = "acted";
                mission.State = MissionState.Verifying;
                var verified = await _verify.VerifyAsync(step.Verify, ct);
                if (!verified.ok)
                {
                    await FailVerifyOrActAsync(mission, step, verified.detail, ct);
                    if (mission.State is MissionState.RollingBack or MissionState.Escalated)
                        return mission;
                    continue; // replan inserted; indices re-fetch current step
                }

                step.Status = "done";
                step.Message = act.message;
                mission.StepIndex++;
                mission.UpdatedAt = DateTimeOffset.Now;
            }

            mission.State = MissionState.Completing;
            await _kernel.IncrementalAsync(mission.Steps.Select(s => s.Inputs.GetValueOrDefault("path") ?? "").Where(x => x.Length > 0), ct);
            await _index.RefreshFilesAsync(mission.Steps.Select(s => s.Inputs.GetValueOrDefault("path") ?? "").Where(x => x.Length > 0), ct);

            mission.State = MissionState.Learning;
            await _memory.UpsertSuccessAsync(new MemoryRecord
            {
                Fingerprint = fp,
                IntentHash = fp,
                Summary = $"OK: {mission.Intent}",
                Taboos = new()
            }, ct);

            if (_evalGate is { AllowSkillDistill: true })
            {
                var draft = await _skills.TryDistillAsync(fp, ct);
                if (draft is not null)
                    await EmitAsync(mission, $"已生成技能草稿: {draft.Id}", ct);
            }
            else
                await EmitAsync(mission, "Eval 门控未通过或未就绪，跳过技能蒸馏（记忆已写入）", ct);

            mission.State = MissionState.Completed;
            _leases.ReleaseAll(mission.Id);
            await EmitAsync(mission, "Mission 完成并已学习", ct);
            _bus.Publish("mission.completed", new Dictionary<string, object> { ["id"] = mission.Id });
            return mission;
        }
        catch (Exception ex)
        {
            mission.State = MissionState.Failed;
            mission.Logs.Add(ex.Message);
            _leases.ReleaseAll(mission.Id);
            await EmitAsync(mission, $"失败: {ex.Message}", ct);
            return mission;
        }
    }

    private async Task FailVerifyOrActAsync(Mission mission, MissionStep step, string message, CancellationToken ct)
    {
        mission.State = MissionState.RollingBack;
        if (!string.IsNullOrEmpty(step.BackupId))
            await _backup.RestoreAsync(step.BackupId, ct);

        mission.ReplanCount++;
        if (mission.ReplanCount > mission.MaxReplan)
        {
            mission.State = MissionState.Escalated;
            _leases.ReleaseAll(mission.Id);
            await EmitAsync(mission, $"多次失败已升级人工: {message}", ct);
            return;
        }

        mission.State = MissionState.Replanning;
        await EmitAsync(mission, $"验证失败，重规划 #{mission.ReplanCount}: {message}", ct);

        var replanIntent = $"replan after failure: {message}\n" +
                           $"original: {mission.Intent}\n" +
                           $"failedStep: {step.Id} {step.Action}\n" +
                           "prefer Analyze then IndexRefresh; if path known use /edit; if url known use /http";
        try
        {
            var newPlan = await _planner.PlanAsync(mission.Source, replanIntent, ct);
            if (newPlan.Steps.Count > 0)
            {
                var preserved = mission.Steps.Take(mission.StepIndex).ToList();
                foreach (var s in newPlan.Steps)
                {
                    s.Id = $"r{mission.ReplanCount}_{s.Id}";
                    s.Status = "pending";
                }
                preserved.AddRange(newPlan.Steps);
                mission.Steps = preserved;
                mission.RequiredLevel = mission.Steps.Max(s => s.RequiredLevel);
                await EmitAsync(mission, $"已替换后续步骤为 {newPlan.Steps.Count} 步", ct);
            }
            else
                step.Status = "retry";
        }
        catch (Exception ex)
        {
            mission.Logs.Add($"replan error: {ex.Message}");
            step.Status = "retry";
        }

        mission.State = MissionState.Planned;
    }

    private async Task<(bool ok, string message)> ActAsync(Mission mission, MissionStep step, CancellationToken ct)
    {
        switch (step.Action)
        {
            case StepAction.Analyze:
                var hits = await _index.SearchAsync(mission.Intent, 5, ct);
                step.Inputs["searchHits"] = string.Join(" | ", hits);
                return (true, hits.Count == 0 ? "无索引命中（将依赖后续步骤）" : $"检索命中 {hits.Count}");

            case StepAction.IndexRefresh:
                await _index.RebuildAsync(_gate.Config.SourceRoots, ct);
                return (true, "索引已刷新");

            case StepAction.EditFile:
                var path = step.Inputs.GetValueOrDefault("path") ?? "";
                var content = step.Inputs.GetValueOrDefault("content") ?? "";
                if (File.Exists(path))
                    step.BackupId = await _backup.CreateBackupAsync([path], ct);
                return await _site.EditFileAsync(path, content, ct);

            case StepAction.ExecSql:
                var sql = step.Inputs.GetValueOrDefault("sql") ?? "";
                var dry = step.Inputs.GetValueOrDefault("dryRun") == "1";
                return await _db.ExecSqlAsync(sql, dry, ct);

            case StepAction.Shell:
                return await RunShellStepAsync(step, ct);

            case StepAction.HttpSmoke:
                return await RunHttpSmokeAsync(step, ct);

            case StepAction.WeComLaunch:
                return await RunWeComLaunchAsync(step, ct);

            case StepAction.Custom:
                return _plugins is null ? (false, "未配置插件运行器") : await _plugins.InvokeAsync(step, ct);

            default:
                return (false, "未知动作");
        }
    }

    private async Task<(bool ok, string message)> RunShellStepAsync(MissionStep step, CancellationToken ct)
    {
        if (!_gate.Config.AllowShell)
            return (false, "AllowShell=false，拒绝执行 Shell");

        var cmd = step.Inputs.GetValueOrDefault("command") ?? step.Inputs.GetValueOrDefault("cmd") ?? "";
        if (string.IsNullOrWhiteSpace(cmd))
            return (false, "Shell 缺少 command");

        if (!IsShellAllowed(cmd))
            return (false, "命令不在 ShellAllowlist: " + FirstToken(cmd));

        var (code, output) = await RunShellAsync(cmd, ct);
        return code == 0
            ? (true, string.IsNullOrWhiteSpace(output) ? "shell ok" : Truncate(output))
            : (false, $"shell exit {code}: {Truncate(output)}");
    }

    private bool IsShellAllowed(string command)
    {
        var allow = _gate.Config.ShellAllowlist;
        if (allow.Count == 0) return true;
        if (command.Contains('`') || command.Contains("$(") || command.Contains("<(") || command.Contains(">("))
            return false;
        var segments = command.Split(['&', '|', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        return segments.Where(s => !string.IsNullOrWhiteSpace(s)).All(s => IsTokenAllowed(allow, FirstToken(s)));
    }

    private static bool IsTokenAllowed(IEnumerable<string> allow, string token)
    {
        return allow.Any(a =>
            token.Equals(a, StringComparison.OrdinalIgnoreCase)
            || token.EndsWith(Path.DirectorySeparatorChar + a, StringComparison.OrdinalIgnoreCase)
            || token.EndsWith("/" + a, StringComparison.OrdinalIgnoreCase)
            || Path.GetFileNameWithoutExtension(token).Equals(a, StringComparison.OrdinalIgnoreCase));
    }

    private static string FirstToken(string command)
    {
        var c = command.Trim().TrimStart('"');
        var end = c.IndexOfAny([' ', '\t']);
        return (end >= 0 ? c[..end] : c).TrimEnd('"');
    }

    private static async Task<(bool ok, string message)> RunHttpSmokeAsync(MissionStep step, CancellationToken ct)
    {
        var url = step.Inputs.GetValueOrDefault("url") ?? step.Inputs.GetValueOrDefault("httpGet") ?? "";
        if (string.IsNullOrWhiteSpace(url))
            return (false, "HttpSmoke 缺少 url");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var response = await http.GetAsync(url, ct);
            var code = (int)response.StatusCode;
            var expect = step.Verify.Expect;
            if (string.IsNullOrWhiteSpace(expect)) expect = "status200";
            if (expect.Contains("status200", StringComparison.OrdinalIgnoreCase))
            {
                return response.IsSuccessStatusCode
                    ? (true, $"HTTP {code}: {url}")
                    : (false, $"HTTP {code}: {url}");
            }

            return (true, $"HTTP {code}: {url}");
        }
        catch (Exception ex)
        {
            return (false, "HTTP 探测失败: " + ex.Message);
        }
    }

    private async Task<(bool ok, string message)> RunWeComLaunchAsync(MissionStep step, CancellationToken ct)
    {
        var path = step.Inputs.GetValueOrDefault("path") ?? "";
        var count = int.TryParse(step.Inputs.GetValueOrDefault("count"), out var n) ? Math.Clamp(n, 1, 10) : 1;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return (false, "WeComLaunch 路径无效");

        if (_wecom is not null)
            return await _wecom.LaunchAsync(path, count, ct);

        var started = 0;
        for (var i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var psi = new ProcessStartInfo
            {
                FileName = path,
                WorkingDirectory = Path.GetDirectoryName(path) ?? Environment.CurrentDirectory,
                UseShellExecute = false
            };
            using var p = Process.Start(psi);
            if (p is null) return (false, $"启动失败 at {i + 1}/{count}");
            started++;
            await Task.Delay(1500, ct);
        }

        return (true, $"已启动 {started} 个进程（无 Mutex 关锁，建议在 WPF 注入 WeComLauncher）");
    }

    internal static async Task<(int code, string output)> RunShellAsync(string command, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/bash",
            Arguments = OperatingSystem.IsWindows() ? $"/c {command}" : $"-lc {Escape(command)}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using var p = Process.Start(psi)!;
        var stdout = await p.StandardOutput.ReadToEndAsync(ct);
        var stderr = await p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        return (p.ExitCode, stdout + stderr);
    }

    private static string Escape(string command) => "\"" + command.Replace("\"", "\\\"") + "\"";

    private static string Truncate(string s)
    {
        var t = s.Trim();
        return t.Length > 1500 ? t[..1500] + "…" : t;
    }

    private async Task EmitAsync(Mission mission, string message, CancellationToken ct)
    {
        mission.Logs.Add($"[{DateTimeOffset.Now:HH:mm:ss}] {message}");
        mission.UpdatedAt = DateTimeOffset.Now;
        _bus.Publish("mission.progress", new Dictionary<string, object>
        {
            ["id"] = mission.Id,
            ["state"] = mission.State.ToString(),
            ["message"] = message
        });
        await _chat.PushProgressAsync(mission, message, ct);
    }

    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.Trim().ToLowerInvariant())));
}
