/*
 * Polls a set of log files for lines appended since the previous poll, counts lines containing any
 * configured error pattern, and publishes an anomaly.log_burst event when one poll's total across
 * all files reaches the burst threshold. Start launches the background loop, and DisposeAsync
 * cancels it and awaits its end. Per-file byte offsets are the only state carried between polls.
 */
using WeComMulti.Runtime.Abstractions;

namespace WeComMulti.Runtime.Services;

public sealed class ProactiveLogWatcher : IAsyncDisposable
{
    private readonly LogWatcherOptions _opt;
    private readonly ITelemetryBus _bus;
    private readonly Action<string>? _log;
    /// <summary>
    /// Keyed case-insensitively by path; holds the byte position where the next read of that file
    /// begins.
    /// </summary>
    private readonly Dictionary<string, long> _offsets = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public ProactiveLogWatcher(LogWatcherOptions opt, ITelemetryBus bus, Action<string>? log = null)
    { _opt = opt; _bus = bus; _log = log; }

    public void Start()
    {
        if (!_opt.Enabled || _opt.LogPaths.Count == 0) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
        _log?.Invoke($"LogWatcher 监控 {_opt.LogPaths.Count} 个文件");
    }

    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        // The loop's exit exception is swallowed so disposal completes quietly.
        if (_loop is not null) { try { await _loop; } catch { } }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                int total = 0; var samples = new List<string>();
                foreach (var path in _opt.LogPaths)
                    total += ReadNewErrors(path, samples);
                if (total >= _opt.BurstThreshold)
                {
                    // Up to five samples are gathered across all files, but only the first three
                    // go into the event text.
                    var intent = $"日志错误突发 x{total} 样例: " + string.Join(" | ", samples.Take(3));
                    _bus.Publish("anomaly.log_burst", new Dictionary<string, object> { ["intent"] = intent, ["hits"] = total });
                    _log?.Invoke($"anomaly.log_burst: {total}");
                }
            }
            catch (Exception ex) { _log?.Invoke("LogWatcher: " + ex.Message); }
            // PollSeconds is clamped, so 1 gives 3 seconds and 500 gives 120; cancellation throws
            // here and ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(_opt.PollSeconds, 3, 120)), ct); }
            catch { break; }
        }
    }

    private int ReadNewErrors(string path, List<string> samples)
    {
        if (!File.Exists(path)) return 0;
        var length = new FileInfo(path).Length;
        // On first sight a file's existing content is skipped, and only later growth is scanned.
        if (!_offsets.TryGetValue(path, out var start)) { _offsets[path] = length; return 0; }
        if (length < start) start = 0;          // 轮转
        if (length == start) return 0;
        int hits = 0;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        fs.Seek(start, SeekOrigin.Begin);
        // Only whole lines are read; a line still being written waits for the next poll.
        var buf = new byte[length - start];
        fs.ReadExactly(buf);
        // With 10 new bytes whose last newline is at index 6, end is 7, so 3 bytes wait; with no
        // newline, end is 0 and nothing is read.
        var end = Array.LastIndexOf(buf, (byte)'\n') + 1;
        using var r = new StreamReader(new MemoryStream(buf, 0, end));
        string? line;
        while ((line = r.ReadLine()) is not null)
        {
            if (string.IsNullOrEmpty(line)) continue;
            if (_opt.ErrorPatterns.Any(p => line.Contains(p, StringComparison.OrdinalIgnoreCase)))
            { hits++; if (samples.Count < 5) samples.Add(line.Length > 160 ? line[..160] : line); }
        }
        // The next poll resumes after the last whole line read here, so each line is counted at
        // most once.
        _offsets[path] = start + end;
        return hits;
    }
}
