namespace WeComMulti.Runtime.Models;

public sealed class PrivilegeConfig
{
    public PrivilegeLevel Level { get; set; } = PrivilegeLevel.P0;
    public bool SuperEnabled { get; set; }
    public DateTimeOffset? UnlockedUntil { get; set; }
    public List<string> SourceRoots { get; set; } = new();
    public List<string> DenyPaths { get; set; } = new();
    /// <summary>First words a Shell step may run; covers the commands the rule planner emits itself.</summary>
    public List<string> ShellAllowlist { get; set; } = new() { "tail", "powershell", "php", "python" };
    public bool AllowDb { get; set; }
    public bool AllowShell { get; set; }
    public bool AllowControlWeCom { get; set; }
}
