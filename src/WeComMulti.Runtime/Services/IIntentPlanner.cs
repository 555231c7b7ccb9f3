using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Services;

/// <summary>Plans a mission from a source and an intent.</summary>
public interface IIntentPlanner
{
    /// <summary>
    /// Takes the same source and intent pair as IMissionEngine.CreateFromIntentAsync.
    /// </summary>
    Task<Mission> PlanAsync(string source, string intent, CancellationToken ct);
}
