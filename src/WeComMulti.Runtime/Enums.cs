/*
 * Enumerations shared by the runtime for agent roles, mission lifecycle states, privilege levels
 * and generic step actions.
 */
namespace WeComMulti.Runtime;

public enum AgentRole { Planner, Coder, Reviewer, WeCom }

/// <summary>Mission lifecycle states (state machine).</summary>
public enum MissionState
{
    Created,
    Understanding,
    Planned,
    WaitingPrivilege,
    RunningStep,
    Verifying,
    RollingBack,
    Replanning,
    Completing,
    Learning,
    Completed,
    Paused,
    Cancelled,
    Escalated,
    Failed
}

public enum PrivilegeLevel
{
    /// <summary>
    /// No member has an explicit value, so P0 is 0 and P3 is 3, in declaration order.
    /// </summary>
    P0,
    P1,
    P2,
    P3
}

/// <summary>Generic tool capabilities; plugins map onto these.</summary>
public enum StepAction
{
    Analyze,
    EditFile,
    ExecSql,
    Shell,
    HttpSmoke,
    WeComLaunch,
    IndexRefresh,
    Custom
}
