/// <summary>
/// The parts of an AI session's view that a state change makes stale; the session passes them to
/// its view and to each open file tab.
/// </summary>
[System.Flags]
public enum RefreshFlags
{
    None = 0,
    State = 1,
    Steps = 2,
    Files = 4,
    Summary = 8,
    Progress = 16,
    StepIndexChanged = 32,
}
