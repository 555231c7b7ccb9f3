using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;
using WeComMulti.Runtime.Plugins;

namespace WeComMulti.Runtime.Chat;

/// <summary>
/// Reads the owner's chat messages every interval: /pause, /resume and /rollback &lt;id&gt;, /plugins and
/// /reload are commands; any other text becomes a mission, run in the background so that a later
/// /pause can reach it, and answered with its id, final state and result. Mission runs (new text and
/// /resume) wait for the one started before them, so they run in the posted order.
/// </summary>
public sealed class ChatCommandLoop
{
    private readonly AltanixChatBridge _bridge;
    private readonly IMissionEngine _missions;
    private readonly Action<string> _log;
    private readonly PluginImporter _plugins;
    private readonly IPluginRunner _runner;
    private CancellationTokenSource? _cts;
    private Task _lastRun = Task.CompletedTask;

    public ChatCommandLoop(AltanixChatBridge bridge, IMissionEngine missions, Action<string> log, PluginImporter plugins, IPluginRunner runner)
    {
        _bridge = bridge;
        _missions = missions;
        _log = log;
        _plugins = plugins;
        _runner = runner;
    }

    public void Start(TimeSpan interval)
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    foreach (var text in await _bridge.ReadOwnerMessagesAsync(ct))
                        await HandleAsync(text.Trim(), ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { _log("聊天循环: " + ex.Message); }
                try { await Task.Delay(interval, ct); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    public void Stop() => _cts?.Cancel();

    private async Task HandleAsync(string text, CancellationToken ct)
    {
        var space = text.IndexOf(' ');
        var command = (space < 0 ? text : text[..space]).ToLowerInvariant();
        var id = space < 0 ? "" : text[(space + 1)..].Trim();
        try
        {
            switch (command)
            {
                case "/pause" or "/resume" or "/rollback" when _missions.Get(id) is null:
                    await _bridge.PostAsync($"未找到任务 {id}", ct);
                    break;
                case "/pause":
                    await _missions.PauseAsync(id, ct);
                    break;
                case "/rollback":
                    await _missions.RollbackAsync(id, ct);
                    break;
                case "/resume":
                    _lastRun = RunAndAnswerAsync(_lastRun, async () => { await _missions.ResumeAsync(id, ct); return _missions.Get(id); }, ct);
                    break;
                case "/plugins":
                    var loaded = _runner.LoadedPluginIds;
                    var rows = _plugins.ListInstalled().Select(p => $"{p.Id} {(loaded.Contains(p.Id) ? "已加载" : "未加载")}").ToList();
                    await _bridge.PostAsync(rows.Count == 0 ? "未安装插件" : "插件:\n" + string.Join('\n', rows), ct);
                    break;
                case "/reload":
                    _runner.Reload();
                    await _bridge.PostAsync($"已重新加载插件，当前 {_runner.LoadedPluginIds.Count} 个", ct);
                    break;
                default:
                    _lastRun = RunAndAnswerAsync(_lastRun, async () => await _missions.RunAsync(await _missions.CreateFromIntentAsync("chat", text, ct), ct), ct);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log($"聊天命令失败 {command}: {ex.Message}");
        }
    }

    private async Task RunAndAnswerAsync(Task previous, Func<Task<Mission>> run, CancellationToken ct)
    {
        try
        {
            await previous;
            var m = await run();
            // As the window's launch answers: the last step's message on Completed, else the last log line.
            var result = m.State == MissionState.Completed ? m.Steps.LastOrDefault()?.Message : m.Logs.LastOrDefault();
            await _bridge.PostAsync($"任务 {m.Id} 结束: {m.State}" + (string.IsNullOrEmpty(result) ? "" : "\n" + result), ct);
        }
        catch (Exception ex)
        {
            _log("聊天任务失败: " + ex.Message);
        }
    }
}
