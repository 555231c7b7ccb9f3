namespace WeComMulti.Core.Models;

/// <summary>Settings kept in %AppData%\WeComMulti\config.json.</summary>
public sealed class AppConfig
{
    public string WeComPath { get; set; } = "";
    public int InstanceCount { get; set; } = 2;
    public int MinInstanceCount { get; set; } = 1;
    public int MaxInstanceCount { get; set; } = 10;
    public string CompatUrl { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public bool CheckUpdateOnStartup { get; set; } = true;
    public bool LaunchViaMission { get; set; }

    public bool AiRuntimeEnabled { get; set; } = true;
    public string PrivilegeLevel { get; set; } = "P0";
    public bool PrivilegeSuperEnabled { get; set; }
    public bool AllowShell { get; set; }
    public bool AutoRunSuggestedMissions { get; set; }
    public List<string> AiSourceRoots { get; set; } = new();

    public bool ChatBridgeEnabled { get; set; }
    public string ChatApiBase { get; set; } = "";
    public string ChatSlug { get; set; } = "";
    public string ChatEmbedToken { get; set; } = "";
    public string ChatOwnerVisitorId { get; set; } = "";

    public bool LlmEnabled { get; set; }
    public string LlmEndpoint { get; set; } = "https://api.openai.com/v1/chat/completions";
    public string LlmApiKey { get; set; } = "";
    public string LlmModel { get; set; } = "gpt-4o-mini";

    public bool LogWatchEnabled { get; set; }
    public List<string> LogWatchPaths { get; set; } = new();

    public string DbProvider { get; set; } = "auto";
    public string? DbConnectionString { get; set; }
    public string DbConnectionEnv { get; set; } = "WECOM_AI_DB_DSN";
}
