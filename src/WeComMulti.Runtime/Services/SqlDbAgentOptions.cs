namespace WeComMulti.Runtime.Services;

/// <summary>数据智能 Agent 配置。Provider: auto / mysql / sqlite。</summary>
public sealed class SqlDbAgentOptions
{
    /// <summary>
    /// Auto picks the provider from the connection string's form.
    /// </summary>
    public string Provider { get; set; } = "auto";                 // auto: 按连接串识别；也可 mysql / sqlite
    public string? ConnectionString { get; set; }                  // 明文(不推荐) 或留空用环境变量
    /// <summary>
    /// When no connection string is set, the DSN is expected in the environment variable named
    /// here.
    /// </summary>
    public string ConnectionEnv { get; set; } = "WECOM_AI_DB_DSN";
}
