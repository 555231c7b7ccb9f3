namespace WeComMulti.Runtime.Models;

public sealed class Mission
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Source { get; set; } = "";
    public string Intent { get; set; } = "";
    public MissionState State { get; set; } = MissionState.Created;
    public List<MissionStep> Steps { get; set; } = new();
    public PrivilegeLevel RequiredLevel { get; set; }
    public List<string> Logs { get; set; } = new();
    public int StepIndex { get; set; }
    public int ReplanCount { get; set; }
    public int MaxReplan { get; set; } = 2;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}

public sealed class MissionStep
{
    public string Id { get; set; } = "";
    public AgentRole Role { get; set; }
    public StepAction Action { get; set; }
    public PrivilegeLevel RequiredLevel { get; set; }
    public Dictionary<string, string> Inputs { get; set; } = new();
    public VerifyPlan Verify { get; set; } = new();
    public string Status { get; set; } = "pending";
    public string Message { get; set; } = "";
    public string? BackupId { get; set; }
}

/// <summary>Commands must exit 0 ("exit0"); HttpGet must answer a success status ("status200").</summary>
public sealed class VerifyPlan
{
    public List<string> Commands { get; set; } = new();
    public string Expect { get; set; } = "";
    public string? HttpGet { get; set; }
}

public sealed class MemoryRecord
{
    public string Fingerprint { get; set; } = "";
    public string IntentHash { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Taboos { get; set; } = new();
    public string? SkillId { get; set; }
    public int SuccessCount { get; set; } = 1;
    public DateTimeOffset At { get; set; } = DateTimeOffset.Now;
}

public sealed class SkillDraft
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string FromFingerprint { get; set; } = "";
    public List<string> StepTemplates { get; set; } = new();
    public bool Approved { get; set; }
}
