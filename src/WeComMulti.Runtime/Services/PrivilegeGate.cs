using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Services;

public sealed class PrivilegeGate : IPrivilegeGate
{
    public PrivilegeGate(PrivilegeConfig config) => Config = config;

    public PrivilegeConfig Config { get; }

    public PrivilegeLevel EffectiveLevel
    {
        get
        {
            if (Config.SuperEnabled && Config.UnlockedUntil is { } until && until < DateTimeOffset.Now)
                return PrivilegeLevel.P1; // expired window
            if (Config.SuperEnabled && Config.Level < PrivilegeLevel.P3)
                return PrivilegeLevel.P3; // unlock window active
            return Config.Level;
        }
    }

    public bool TryAuthorize(PrivilegeLevel required, string resourcePath, out string reason)
    {
        if (EffectiveLevel < required)
        {
            reason = DescribeUpgrade(required);
            return false;
        }

        if (!string.IsNullOrWhiteSpace(resourcePath))
        {
            string full;
            try
            {
                full = Path.GetFullPath(resourcePath);
            }
            catch
            {
                reason = "非法路径";
                return false;
            }

            foreach (var deny in Config.DenyPaths)
            {
                try
                {
                    var d = Path.GetFullPath(deny);
                    if (full.StartsWith(d, StringComparison.OrdinalIgnoreCase))
                    {
                        reason = $"路径在拒绝列表中: {deny}";
                        return false;
                    }
                }
                catch { /* ignore invalid */ }
            }

            if (required >= PrivilegeLevel.P2 && Config.SourceRoots.Count > 0)
            {
                var underRoot = false;
                foreach (var root in Config.SourceRoots)
                {
                    try
                    {
                        var r = Path.GetFullPath(root);
                        if (full.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                        {
                            underRoot = true;
                            break;
                        }
                    }
                    catch { }
                }

                if (!underRoot)
                {
                    reason = "路径不在 sourceRoots 白名单内";
                    return false;
                }
            }
        }

        reason = "ok";
        return true;
    }

    public string DescribeUpgrade(PrivilegeLevel required)
    {
        return $"当前权限 {EffectiveLevel} 不足，需要 {required}。请在设置中提升档位{(required >= PrivilegeLevel.P3 ? "并显式开启最高权限（可设时限/TOTP）" : "")}。系统不会自动帮你升权。";
    }
}
