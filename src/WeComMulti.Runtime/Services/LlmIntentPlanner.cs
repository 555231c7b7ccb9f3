/*
 * Turns a free-text request into a Mission by asking a chat-completion endpoint for a JSON plan.
 * It falls back to the rule-based IntentPlanner.Build for slash commands, when the planner is
 * disabled or has no key, when the budget guard refuses, when the call or parsing fails, or when
 * the plan has no steps. CallLlmAsync posts the prompt, unwraps choices[0].message.content, strips
 * any code fence and maps the JSON onto Mission and MissionStep with lenient defaults. PlanAsync
 * then raises the mission level to its highest step.
 */
using System.Net.Http.Json;
using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Services;

public sealed class LlmIntentPlanner : IIntentPlanner
{
    private readonly LlmPlannerOptions _opt;
    private readonly IBudgetGuard? _budget;
    private readonly Action<string>? _log;
    private readonly HttpClient _http = new();

    public LlmIntentPlanner(LlmPlannerOptions opt, IBudgetGuard? budget = null, Action<string>? log = null)
    {
        _opt = opt;
        _budget = budget;
        _log = log;
        // The timeout is clamped to 10–120 seconds, so a configured 5 becomes 10 and 300 becomes
        // 120.
        _http.Timeout = TimeSpan.FromSeconds(Math.Clamp(opt.TimeoutSeconds, 10, 120));
    }

    public async Task<Mission> PlanAsync(string source, string intent, CancellationToken ct)
    {
        // Slash commands never reach the model, and leading whitespace is ignored.
        if (intent.TrimStart().StartsWith('/'))
            return IntentPlanner.Build(source, intent);

        if (!_opt.Enabled || string.IsNullOrWhiteSpace(_opt.ApiKey))
            return IntentPlanner.Build(source, intent);

        // Reserves a fixed 1500 tokens per attempt before calling; a refusal is logged with the
        // guard's reason and the rule plan is used instead.
        if (_budget != null && !_budget.TryConsumeTokens(1500, out var reason))
        {
            _log?.Invoke(reason);
            return IntentPlanner.Build(source, intent);
        }

        try
        {
            var m = await CallLlmAsync(source, intent, ct);
            if (m.Steps.Count == 0)
                return IntentPlanner.Build(source, intent);
            // Replaces any top-level level from the model with the highest step level by enum
            // order, e.g. steps at P0 and P2 give P2.
            m.RequiredLevel = m.Steps.Max(s => s.RequiredLevel);
            return m;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets cancellation propagate; every other failure, including HTTP errors,
            // malformed JSON or a non-string verify command, falls back to the rule plan.
            _log?.Invoke("LLM 规划失败，回退规则: " + ex.Message);
            return IntentPlanner.Build(source, intent);
        }
    }

    private async Task<Mission> CallLlmAsync(string source, string intent, CancellationToken ct)
    {
        var sys = """
你是运维/开发规划器。把用户需求规划成 JSON Mission（不要 markdown）。
格式:
{"intent":"...","requiredLevel":"P0|P1|P2|P3","steps":[{"id":"s1","action":"Analyze|EditFile|ExecSql|Shell|HttpSmoke|IndexRefresh","requiredLevel":"P0","inputs":{"path":"...","content":"...","sql":"...","dryRun":"0"},"verify":{"commands":[],"httpGet":null,"expect":"exit0"}}]}
规则: 改文件用 EditFile 且 requiredLevel>=P2; 破坏性 SQL>=P3; 只分析用 Analyze+IndexRefresh。
""";
        var payload = new
        {
            model = _opt.Model,
            messages = new object[]
            {
                new { role = "system", content = sys },
                new { role = "user", content = intent }
            },
            temperature = 0.1
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, _opt.Endpoint);
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_opt.ApiKey}");
        req.Content = JsonContent.Create(payload);
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // Non-success responses throw with status and body, so PlanAsync logs them and falls back.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {body}");

        using var doc = System.Text.Json.JsonDocument.Parse(body);
        // Expects the chat-completions response shape; a missing property or an empty choices
        // array throws and triggers the fallback.
        var content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        content = StripFence(content);
        using var plan = System.Text.Json.JsonDocument.Parse(content);
        var root = plan.RootElement;

        var m = new Mission
        {
            Source = source,
            Intent = root.TryGetProperty("intent", out var intentEl) ? intentEl.GetString() ?? intent : intent,
            State = MissionState.Created
        };
        if (root.TryGetProperty("requiredLevel", out var rl) &&
            Enum.TryParse<PrivilegeLevel>(rl.GetString(), true, out var pl))
            m.RequiredLevel = pl;

        if (!root.TryGetProperty("steps", out var steps) || steps.ValueKind != System.Text.Json.JsonValueKind.Array)
            return m;

        // Missing or null ids default to the step's 1-based position, e.g. the third step becomes
        // s3.
        var id = 0;
        foreach (var st in steps.EnumerateArray())
        {
            id++;
            // Every step gets the Coder role; an unknown action becomes Analyze, and a missing or
            // unparseable level becomes P0.
            var step = new MissionStep
            {
                Id = st.TryGetProperty("id", out var sid) ? sid.GetString() ?? $"s{id}" : $"s{id}",
                Role = AgentRole.Coder,
                Action = ParseAction(st.TryGetProperty("action", out var act) ? act.GetString() : null),
                RequiredLevel = Enum.TryParse<PrivilegeLevel>(
                    st.TryGetProperty("requiredLevel", out var sl) ? sl.GetString() : "P0", true, out var stl)
                    ? stl
                    : PrivilegeLevel.P0
            };
            if (st.TryGetProperty("inputs", out var inp) && inp.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Input values are stored as text: strings as-is and numbers, booleans or nested
                // objects as their raw JSON, so dryRun 0 and "0" both give "0".
                foreach (var p in inp.EnumerateObject())
                    step.Inputs[p.Name] = p.Value.ToString();
            }
            if (st.TryGetProperty("verify", out var ver) && ver.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Expect defaults to exit0, and httpGet is kept only when it is a JSON string, so
                // a null literal leaves it null.
                step.Verify = new VerifyPlan
                {
                    Expect = ver.TryGetProperty("expect", out var ex) ? ex.GetString() ?? "exit0" : "exit0",
                    HttpGet = ver.TryGetProperty("httpGet", out var hg) && hg.ValueKind == System.Text.Json.JsonValueKind.String
                        ? hg.GetString()
                        : null
                };
                if (ver.TryGetProperty("commands", out var cmds) && cmds.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var c in cmds.EnumerateArray())
                    {
                        var cmd = c.GetString();
                        // Null or blank commands are skipped.
                        if (!string.IsNullOrWhiteSpace(cmd)) step.Verify.Commands.Add(cmd);
                    }
                }
            }
            m.Steps.Add(step);
        }
        return m;
    }

    private static StepAction ParseAction(string? action)
        => Enum.TryParse<StepAction>(action, true, out var a) ? a : StepAction.Analyze;

    private static string StripFence(string content)
    {
        content = content.Trim();
        // Unfenced text is returned trimmed; for fenced text the opening line such as ```json is
        // dropped and everything from the last ``` on is cut, so "```json\n{...}\n```" yields
        // "{...}".
        if (!content.StartsWith("```")) return content;
        var idx = content.IndexOf('\n');
        // A fence with no line break is returned unchanged.
        if (idx < 0) return content;
        content = content[(idx + 1)..];
        var end = content.LastIndexOf("```", StringComparison.Ordinal);
        if (end >= 0) content = content[..end];
        return content.Trim();
    }
}
