/// <summary>
/// What a project-load check reports after it ran: whether it was turned off in the settings,
/// went through (binding a prompt for each problem it found), or could not finish (what it
/// needs, such as the toolchain or the BSP, is not there).
/// </summary>
public enum CheckOutcome
{
	Done,
	Skipped,
	Incomplete,
}
