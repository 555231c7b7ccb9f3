namespace WeComMulti.Core.Models;

public sealed class LaunchProgress
{
    public string Message { get; init; } = "";
    public bool IsError { get; init; }
}

public sealed class LaunchResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    /// <summary>One line per instance.</summary>
    public List<string> Details { get; init; } = new();
}

/// <summary>The single-instance mutex names and the wait between starts (compat.json).</summary>
public sealed class CompatData
{
    public List<string> MutexNames { get; set; } = new() { "Tencent.WeWork.ExclusiveObject", "Tencent.WeWork.ExclusiveObjectInstance1" };
    public int LaunchDelayMs { get; set; } = 1500;
}
