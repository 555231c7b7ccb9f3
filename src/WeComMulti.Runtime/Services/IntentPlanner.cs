/*
 * Turns a free-text intent into a Mission: an ordered list of steps, each with a role, an action
 * and a minimum privilege level. Build tries the command parsers in a fixed order (edit, SQL,
 * shell, HTTP, plugin), then checks for anomaly and repair keywords, and otherwise falls back to
 * an analyze-plus-index plan. The first match wins. Each branch sets the mission's RequiredLevel
 * to the highest level among its steps. The class at the end holds plain settings for a
 * language-model planner.
 */
using System.Text.RegularExpressions;
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Services;

public static class IntentPlanner
{
    /// <summary>
    /// Parser order matters. "/shell fix it" becomes a shell step because TryParseShell runs before
    /// the repair-keyword check. A "/http" line whose target does not start with "http" falls
    /// through to the later checks. Whitespace is trimmed once here, so every parser sees the
    /// trimmed text.
    /// </summary>
    public static Mission Build(string source, string intent)
    {
        var mission = new Mission
        {
            Source = source,
            Intent = intent,
            State = MissionState.Created
        };
        var text = intent.Trim();
        if (TryParseEdit(text, out var path, out var content))
        {
            // Edit plan: a P0 analysis step records the target, then a P2 write step carries the
            // path and content. Its verify commands come from the file extension, and an empty
            // list means no command is suggested.
            mission.Steps =
            [
                new MissionStep { Id = "e0", Role = AgentRole.Planner, Action = StepAction.Analyze, RequiredLevel = PrivilegeLevel.P0, Inputs =
                {
                    ["intent"] = $"edit {path}"
                } },
                new MissionStep { Id = "e1", Role = AgentRole.Coder, Action = StepAction.EditFile, RequiredLevel = PrivilegeLevel.P2, Inputs =
                {
                    ["path"] = path,
                    ["content"] = content
                }, Verify = new VerifyPlan { Commands = SuggestVerifyCommands(path), Expect = "exit0" } }
            ];
            mission.RequiredLevel = PrivilegeLevel.P2;
            return mission;
        }

        if (TryParseSql(text, out var sql, out var dryRun))
        {
            // SQL with any statement starting with drop, delete, truncate, alter or update (comments
            // aside) needs P3; anything else stays at P2.
            var level = LooksDestructive(sql) ? PrivilegeLevel.P3 : PrivilegeLevel.P2;
            // Input values are strings, so the dry-run flag is stored as "1" or "0".
            mission.Steps =
            [
                new MissionStep { Id = "d0", Role = AgentRole.Planner, Action = StepAction.Analyze, RequiredLevel = PrivilegeLevel.P0, Inputs =
                {
                    ["intent"] = "sql"
                } },
                new MissionStep { Id = "d1", Role = AgentRole.Coder, Action = StepAction.ExecSql, RequiredLevel = level, Inputs =
                {
                    ["sql"] = sql,
                    ["dryRun"] = dryRun ? "1" : "0"
                } }
            ];
            mission.RequiredLevel = level;
            return mission;
        }

        if (TryParseShell(text, out var cmd))
        {
            // Shell steps need P2 and expect a zero exit code. The command text is passed on
            // exactly as parsed, trimmed at both ends.
            mission.Steps =
            [
                new MissionStep { Id = "sh0", Role = AgentRole.Planner, Action = StepAction.Analyze, RequiredLevel = PrivilegeLevel.P0, Inputs = { ["intent"] = "shell" } },
                new MissionStep { Id = "sh1", Role = AgentRole.Coder, Action = StepAction.Shell, RequiredLevel = PrivilegeLevel.P2, Inputs = { ["command"] = cmd }, Verify = new VerifyPlan { Expect = "exit0" } }
            ];
            mission.RequiredLevel = PrivilegeLevel.P2;
            return mission;
        }

        if (TryParseHttp(text, out var url))
        {
            // An HTTP smoke test is a single P0 step with no analysis step before it. Verification
            // expects status 200 from a GET of the same URL.
            mission.Steps =
            [
                new MissionStep { Id = "h0", Role = AgentRole.Coder, Action = StepAction.HttpSmoke, RequiredLevel = PrivilegeLevel.P0, Inputs = { ["url"] = url }, Verify = new VerifyPlan { Expect = "status200", HttpGet = url } }
            ];
            mission.RequiredLevel = PrivilegeLevel.P0;
            return mission;
        }

        if (TryParsePlugin(text, out var pluginId, out var pluginArgs))
        {
            // Plugin steps use the Custom action at P2. Args is empty when only an id was given.
            mission.Steps =
            [
                new MissionStep { Id = "p0", Role = AgentRole.Coder, Action = StepAction.Custom, RequiredLevel = PrivilegeLevel.P2, Inputs =
                {
                    ["pluginId"] = pluginId,
                    ["args"] = pluginArgs
                } }
            ];
            mission.RequiredLevel = PrivilegeLevel.P2;
            return mission;
        }

        if (IsAnomalyOrRepair(text))
        {
            return BuildAnomalyMission(mission, text);
        }

        // The fingerprint is the lowercase hex form of the string's hash code and is stored beside
        // the intent for the analysis step.
        var fingerprint = text.GetHashCode().ToString("x");
        mission.Steps =
        [
            new MissionStep
            {
                Id = "s0",
                Role = AgentRole.Planner,
                Action = StepAction.Analyze,
                RequiredLevel = PrivilegeLevel.P0,
                Inputs = { ["intent"] = text, ["fingerprint"] = fingerprint }
            },
            new MissionStep
            {
                Id = "s1",
                Role = AgentRole.Coder,
                Action = StepAction.IndexRefresh,
                RequiredLevel = PrivilegeLevel.P0
            }
        ];
        mission.RequiredLevel = PrivilegeLevel.P0;
        return mission;
    }

    private static Mission BuildAnomalyMission(Mission mission, string text)
    {
        var url = ExtractKv(text, "url");
        var path = ExtractKv(text, "path");
        var steps = new List<MissionStep>
        {
            new()
            {
                Id = "a0",
                Role = AgentRole.Planner,
                Action = StepAction.Analyze,
                RequiredLevel = PrivilegeLevel.P0,
                Inputs =
                {
                    ["intent"] = text,
                    ["logPath"] = path
                }
            },
            new()
            {
                Id = "a1",
                Role = AgentRole.Coder,
                Action = StepAction.IndexRefresh,
                RequiredLevel = PrivilegeLevel.P0
            }
        };

        if (!string.IsNullOrWhiteSpace(url))
        {
            steps.Add(new MissionStep
            {
                Id = "a2",
                Role = AgentRole.Reviewer,
                Action = StepAction.HttpSmoke,
                RequiredLevel = PrivilegeLevel.P0,
                Inputs = { ["url"] = url },
                Verify = new VerifyPlan { Expect = "status200", HttpGet = url }
            });
        }

        if (!string.IsNullOrWhiteSpace(path) && text.Contains("tail", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add(new MissionStep
            {
                Id = "a3",
                Role = AgentRole.Coder,
                Action = StepAction.Shell,
                RequiredLevel = PrivilegeLevel.P2,
                Inputs =
                {
                    ["command"] = OperatingSystem.IsWindows()
                        ? $"powershell -NoProfile -Command \"Get-Content -Tail 40 '{path.Replace("\"", "").Replace("'", "''")}'\""
                        : $"tail -n 40 '{path.Replace("'", "'\\''")}'"
                }
            });
        }

        mission.Steps = steps;
        // Max relies on the ordering of PrivilegeLevel values. The a3 step is the only one here
        // above P0.
        mission.RequiredLevel = steps.Max(s => s.RequiredLevel);
        return mission;
    }

    private static bool IsAnomalyOrRepair(string text)
    {
        // The match is on the lowercased text. "auto:" must be a prefix, while the other keywords,
        // including two Chinese phrases, may appear anywhere. "fix " needs its trailing space, so
        // "fixed" alone does not match.
        var lower = text.ToLowerInvariant();
        return lower.StartsWith("auto:") ||
               lower.Contains("anomaly") ||
               lower.Contains("log_burst") ||
               lower.Contains("http_5xx") ||
               lower.Contains("5xx") ||
               lower.Contains("replan after failure") ||
               lower.Contains("修错误") ||
               lower.Contains("修复") ||
               lower.Contains("fix ");
    }

    private static string ExtractKv(string text, string key)
    {
        var marker = $"{key}=";
        var idx = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return "";
        }

        var rest = text[(idx + marker.Length)..].Trim().Trim('"');
        var stop = rest.IndexOfAny([' ', '\r', '\n', ';', ',']);
        return stop >= 0 ? rest[..stop] : rest;
    }

    /// <summary>
    /// Accepts two forms. With "/edit" or "/write", the first line after the command is the path
    /// and the rest, minus leading line breaks, is the content: "/edit a.py\nprint(1)" gives path
    /// a.py and content print(1), and with no newline the content is empty. Otherwise, path=NAME
    /// ends at a space, line break or '&lt;', and the content runs from the first &lt;&lt;&lt; to
    /// the last &gt;&gt;&gt;, trimmed of line breaks at both ends.
    /// </summary>
    private static bool TryParseEdit(string text, out string path, out string content)
    {
        path = "";
        content = "";
        if (text.StartsWith("/edit ", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("/write ", StringComparison.OrdinalIgnoreCase))
        {
            // The first space is the one right after the command word, because the prefix check
            // guarantees it.
            var rest = text[(text.IndexOf(' ') + 1)..];
            var newline = rest.IndexOfAny(['\r', '\n']);
            if (newline < 0)
            {
                path = rest.Trim().Trim('"');
                content = "";
                return path.Length > 0;
            }

            path = rest[..newline].Trim().Trim('"');
            content = rest[(newline + 1)..].TrimStart('\r', '\n');
            return path.Length > 0;
        }

        if (text.Contains("path=", StringComparison.OrdinalIgnoreCase) && text.Contains("<<<") && text.Contains(">>>"))
        {
            var pidx = text.IndexOf("path=", StringComparison.OrdinalIgnoreCase);
            var after = text[(pidx + 5)..].Trim();
            var end = after.IndexOfAny([' ', '\r', '\n', '<']);
            path = (end < 0 ? after : after[..end]).Trim().Trim('"');
            var start = text.IndexOf("<<<", StringComparison.Ordinal);
            var stop = text.LastIndexOf(">>>", StringComparison.Ordinal);
            // If >>> appears only before <<<, this form fails and the method returns false.
            if (start >= 0 && stop > start)
            {
                content = text[(start + 3)..stop].Trim('\r', '\n');
                return path.Length > 0;
            }
        }

        return false;
    }

    /// <summary>
    /// "/sqldry " is never caught by the "/sql " check, because its fifth character is d, not a
    /// space. Only the /sqldry form sets dryRun. Empty SQL after any prefix returns false.
    /// </summary>
    private static bool TryParseSql(string text, out string sql, out bool dryRun)
    {
        sql = "";
        dryRun = false;
        if (text.StartsWith("/sql ", StringComparison.OrdinalIgnoreCase))
        {
            sql = text[5..].Trim();
            return sql.Length > 0;
        }

        if (text.StartsWith("/sqldry ", StringComparison.OrdinalIgnoreCase))
        {
            dryRun = true;
            sql = text[8..].Trim();
            return sql.Length > 0;
        }

        if (text.StartsWith("sql:", StringComparison.OrdinalIgnoreCase))
        {
            sql = text[4..].Trim();
            return sql.Length > 0;
        }

        return false;
    }

    private static bool TryParseShell(string text, out string cmd)
    {
        cmd = "";
        if (text.StartsWith("/shell ", StringComparison.OrdinalIgnoreCase))
        {
            cmd = text[7..].Trim();
            return cmd.Length > 0;
        }

        return false;
    }

    /// <summary>
    /// The target is whatever follows the first space. It must begin with "http", so https also
    /// passes; otherwise the method returns false.
    /// </summary>
    private static bool TryParseHttp(string text, out string url)
    {
        url = "";
        if (text.StartsWith("/http ", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("/smoke ", StringComparison.OrdinalIgnoreCase))
        {
            url = text[(text.IndexOf(' ') + 1)..].Trim();
            return url.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Splits at the first space after "/plugin ": "/plugin lint a b" gives id lint and args "a b".
    /// </summary>
    private static bool TryParsePlugin(string text, out string pluginId, out string args)
    {
        pluginId = "";
        args = "";
        if (!text.StartsWith("/plugin ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = text[8..].Trim();
        var idx = rest.IndexOf(' ');
        if (idx < 0)
        {
            pluginId = rest;
            return pluginId.Length > 0;
        }

        pluginId = rest[..idx].Trim();
        args = rest[(idx + 1)..].Trim();
        return pluginId.Length > 0;
    }

    private static bool LooksDestructive(string sql)
    {
        var statements = Regex.Replace(sql, @"--[^\n]*|/\*.*?\*/", " ", RegexOptions.Singleline).Split(';');
        // No piece has a semicolon left, so each recursive call goes straight to the
        // single-statement case.
        if (statements.Length > 1) return statements.Any(LooksDestructive);
        var s = statements[0].TrimStart();
        return s.StartsWith("drop", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("delete", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("truncate", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("alter", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("update", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only .php and .py get a syntax-check command. Every other extension, including .js and .cs,
    /// gets an empty list.
    /// </summary>
    private static List<string> SuggestVerifyCommands(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".php" => [$"php -l {QuoteShellArg(path)}"],
            ".py" => [$"python -m py_compile {QuoteShellArg(path)}"],
            ".js" => [],
            ".cs" => [],
            _ => []
        };
    }

    /// <summary>
    /// On Windows, double quotes are removed and the value is wrapped in double quotes. Elsewhere
    /// it is single-quoted, with the '\'' escape for embedded single quotes.
    /// </summary>
    private static string QuoteShellArg(string value)
    {
        return OperatingSystem.IsWindows()
            ? $"\"{value.Replace("\"", "")}\""
            : $"'{value.Replace("'", "'\\''")}'";
    }
}

/// <summary>
/// Settings for a language-model planner. Enabled defaults to false and the key to empty.
/// </summary>
public sealed class LlmPlannerOptions
{
    public bool Enabled { get; set; }
    public string Endpoint { get; set; } = "https://api.openai.com/v1/chat/completions";
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "gpt-4o-mini";
    /// <summary>
    /// Request timeout in seconds, 45 by default.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 45;
}
