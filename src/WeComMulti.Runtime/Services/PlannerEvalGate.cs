using WeComMulti.Runtime.Abstractions;

namespace WeComMulti.Runtime.Services;

public sealed class EvalResult
{
    public bool Passed { get; init; }
    public List<string> Failures { get; init; } = new();
}

/// <summary>
/// Runs a fixed set of intents through the rule planner and checks the actions and level each must
/// plan. It computes synchronously, so a caller that blocks on RefreshAsync cannot deadlock.
/// </summary>
public sealed class PlannerEvalGate : IEvalGate
{
    private static readonly (string Intent, StepAction[] Actions, PrivilegeLevel Level)[] Cases =
    [
        ("/edit eval.txt\nhello", [StepAction.Analyze, StepAction.EditFile], PrivilegeLevel.P2),
        ("/sql select 1", [StepAction.Analyze, StepAction.ExecSql], PrivilegeLevel.P2),
        ("/sql drop table t", [StepAction.Analyze, StepAction.ExecSql], PrivilegeLevel.P3),
        ("/shell tail -n 1 eval.log", [StepAction.Analyze, StepAction.Shell], PrivilegeLevel.P2),
        ("/http http://127.0.0.1/", [StepAction.HttpSmoke], PrivilegeLevel.P0),
        ("/plugin sample a b", [StepAction.Custom], PrivilegeLevel.P2),
        ("anomaly log_burst path=eval.log tail", [StepAction.Analyze, StepAction.IndexRefresh, StepAction.Shell], PrivilegeLevel.P2),
        ("看看项目结构", [StepAction.Analyze, StepAction.IndexRefresh], PrivilegeLevel.P0)
    ];

    public EvalResult? LastResult { get; private set; }

    public bool AllowSkillDistill => LastResult is { Passed: true };

    public Task<EvalResult> RefreshAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var failures = new List<string>();
        foreach (var (intent, actions, level) in Cases)
        {
            var m = IntentPlanner.Build("eval", intent);
            if (!m.Steps.Select(s => s.Action).SequenceEqual(actions) || m.RequiredLevel != level)
                failures.Add($"{intent.Split('\n')[0]} => {string.Join(',', m.Steps.Select(s => s.Action))} {m.RequiredLevel}");
        }
        LastResult = new EvalResult { Passed = failures.Count == 0, Failures = failures };
        return Task.FromResult(LastResult);
    }
}
