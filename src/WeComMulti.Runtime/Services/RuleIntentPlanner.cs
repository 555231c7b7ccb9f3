/*
 * Plans deterministically by delegating straight to IntentPlanner.Build, with no network call or
 * budget use.
 */
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Services;

public sealed class RuleIntentPlanner : IIntentPlanner
{
    public Task<Mission> PlanAsync(string source, string intent, CancellationToken ct)
        => Task.FromResult(IntentPlanner.Build(source, intent));
}
