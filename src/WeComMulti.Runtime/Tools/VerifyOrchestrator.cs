using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;
using WeComMulti.Runtime.Services;

namespace WeComMulti.Runtime.Tools;

/// <summary>Each command must exit 0 in the platform shell, and HttpGet must answer a success status.</summary>
public sealed class VerifyOrchestrator : IVerifyOrchestrator
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<(bool ok, string detail)> VerifyAsync(VerifyPlan plan, CancellationToken ct)
    {
        foreach (var cmd in plan.Commands)
        {
            var (code, output) = await MissionEngine.RunShellAsync(cmd, ct);
            if (code != 0)
                return (false, $"验证命令失败 exit {code}: {cmd} {output.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(plan.HttpGet))
        {
            try
            {
                using var response = await Http.GetAsync(plan.HttpGet, ct);
                if (!response.IsSuccessStatusCode)
                    return (false, $"验证 HTTP {(int)response.StatusCode}: {plan.HttpGet}");
            }
            catch (HttpRequestException ex)
            {
                return (false, "验证 HTTP 失败: " + ex.Message);
            }
        }

        return (true, plan.Commands.Count == 0 && plan.HttpGet is null ? "无需验证" : "验证通过");
    }
}
