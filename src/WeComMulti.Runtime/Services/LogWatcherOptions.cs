namespace WeComMulti.Runtime.Services;

public sealed class LogWatcherOptions
{
    public bool Enabled { get; set; }
    public List<string> LogPaths { get; set; } = new();
    public List<string> ErrorPatterns { get; set; } = new() { "error", "exception", "fatal" };
    public int PollSeconds { get; set; } = 6;
    public int BurstThreshold { get; set; } = 3;
}
