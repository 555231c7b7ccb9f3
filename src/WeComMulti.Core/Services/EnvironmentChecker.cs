using WeComMulti.Core.Models;
using WeComMulti.Core.Native;

namespace WeComMulti.Core.Services;

public static class EnvironmentChecker
{
    public const string DownloadUrl = "https://work.weixin.qq.com/#indexDownload";

    public static PrerequisiteReport Check(string path)
    {
        var found = PathFinder.IsValidWeComExecutable(path);
        var version = found ? PathFinder.GetFileVersion(path) : null;
        var admin = NativeMethods.IsAdministrator();
        var items = new List<PrerequisiteItem>
        {
            new()
            {
                Name = "企业微信",
                Required = true,
                Ok = found,
                Message = found ? $"已找到 {path}{(version is null ? "" : $"（{version}）")}" : "未找到 WXWork.exe，请安装企业微信或手动选择路径",
                ActionUrl = found ? null : DownloadUrl,
                ActionHint = found ? null : "下载企业微信"
            },
            new()
            {
                Name = "管理员权限",
                Required = false,
                Ok = admin,
                Message = admin ? "已以管理员运行，可解除已运行实例的单实例锁" : "未以管理员运行，已有企业微信在运行时可能无法追加多开"
            }
        };
        var canLaunch = items.Where(i => i.Required).All(i => i.Ok);
        return new PrerequisiteReport
        {
            Items = items,
            CanLaunch = canLaunch,
            CanMultiOpen = admin,
            Summary = !canLaunch ? "环境未就绪：请先安装或选择企业微信。"
                : admin ? "环境就绪，可以多开。"
                : "可以启动；未以管理员运行，多开能力可能受限。"
        };
    }
}
