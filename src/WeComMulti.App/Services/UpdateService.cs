using Velopack;
using Velopack.Sources;

namespace WeComMulti.App.Services;

public sealed class UpdateService
{
    public async Task<string> CheckAndUpdateAsync(string updateUrl, bool applyIfFound, IProgress<string>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(updateUrl))
            return "未配置更新地址。可在配置中设置 UpdateUrl 后启用在线更新。";

        try
        {
            progress?.Report("正在检查更新...");
            // Ensures exactly one trailing slash, e.g. "x//" and "x" both become "x/".
            var baseUri = updateUrl.TrimEnd('/') + "/";
            var source = new SimpleWebSource(baseUri);
            var mgr = new UpdateManager(source);
            // Only an installed copy can update; a portable run returns here.
            if (!mgr.IsInstalled)
                return "当前为开发/便携运行，未通过安装包部署，跳过自动更新。";

            var update = await mgr.CheckForUpdatesAsync();
            if (update == null)
                return $"已是最新版本（{mgr.CurrentVersion}）。";

            progress?.Report($"发现新版本 {update.TargetFullRelease.Version}，正在下载...");
            await mgr.DownloadUpdatesAsync(update);

            // The download is kept and applied on a later check.
            if (!applyIfFound)
                return $"已下载版本 {update.TargetFullRelease.Version}，请再次打开助手或点「检查更新」完成升级。";

            progress?.Report($"正在应用 {update.TargetFullRelease.Version} 并重启...");
            mgr.ApplyUpdatesAndRestart(update);
            return "正在重启以完成更新...";
        }
        catch (Exception ex)
        {
            // Every failure becomes a message; this method does not throw.
            return "检查更新失败：" + ex.Message;
        }
    }
}
