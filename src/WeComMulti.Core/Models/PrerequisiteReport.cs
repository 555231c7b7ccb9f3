namespace WeComMulti.Core.Models;

public sealed class PrerequisiteReport
{
    public string Summary { get; init; } = "";
    public List<PrerequisiteItem> Items { get; init; } = new();
    /// <summary>Every required item is ok.</summary>
    public bool CanLaunch { get; init; }
    /// <summary>Running WeCom instances' mutexes can be closed (administrator).</summary>
    public bool CanMultiOpen { get; init; }
}

public sealed class PrerequisiteItem
{
    public string Name { get; init; } = "";
    public bool Ok { get; init; }
    public bool Required { get; init; }
    public string Message { get; init; } = "";
    public string? ActionUrl { get; init; }
    public string? ActionHint { get; init; }
}
