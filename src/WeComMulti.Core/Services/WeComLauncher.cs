using System.Diagnostics;
using WeComMulti.Core.Models;
using WeComMulti.Core.Native;

namespace WeComMulti.Core.Services;

public sealed class WeComLauncher
{
    private readonly CompatService _compat;

    public WeComLauncher(CompatService compat) => _compat = compat;

    /// <summary>
    /// Before each start, closes the single-instance mutexes held by running WXWork processes
    /// (Windows), then starts the exe from its folder and waits the compat delay.
    /// </summary>
    public async Task<LaunchResult> LaunchAsync(string exePath, int count, IProgress<LaunchProgress>? progress, CancellationToken ct = default)
    {
        if (!PathFinder.IsValidWeComExecutable(exePath))
            return new LaunchResult { Success = false, Message = "企业微信路径无效，请选择 WXWork.exe。" };

        var details = new List<string>();
        var started = 0;
        for (var i = 1; i <= count; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var closed = NativeMethods.CloseNamedMutexes(Path.GetFileNameWithoutExtension(exePath), _compat.Data.MutexNames);
                if (closed > 0)
                    progress?.Report(new LaunchProgress { Message = $"已解除 {closed} 个单实例锁" });
            }
            catch (Exception ex)
            {
                progress?.Report(new LaunchProgress { Message = "解除单实例锁失败：" + ex.Message, IsError = true });
            }

            progress?.Report(new LaunchProgress { Message = $"正在启动第 {i}/{count} 个企业微信..." });
            try
            {
                using var process = Process.Start(new ProcessStartInfo(exePath)
                {
                    WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exePath))!,
                    UseShellExecute = false
                })!;
                started++;
                details.Add($"实例 {i}: 进程 {process.Id}");
            }
            catch (Exception ex)
            {
                details.Add($"实例 {i}: 启动失败 {ex.Message}");
                progress?.Report(new LaunchProgress { Message = $"第 {i} 个启动失败：{ex.Message}", IsError = true });
            }

            if (i < count)
                await Task.Delay(_compat.Data.LaunchDelayMs, ct);
        }

        return new LaunchResult
        {
            Success = started == count,
            Message = started == count ? $"已启动 {started} 个企业微信。" : $"已启动 {started}/{count} 个企业微信。",
            Details = details
        };
    }
}
