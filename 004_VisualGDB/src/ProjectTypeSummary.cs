/// <summary>
/// What kind of project a code-sense profile was made for: the BSP it uses (set by the project's
/// subsystem, OnProjectTypeChanged/ApplyBspId) and its primary target device, by which
/// documentation sets are matched.
/// </summary>
public class ProjectTypeSummary
{
	public string BspID;
	public string PrimaryTargetID;
}
