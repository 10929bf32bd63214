/*
 * Icons shown beside project repair prompts; None is the default value.
 */
namespace VisualGDB.Backend.ProjectLoadChecks
{
	public enum ProjectRepairPromptIcon
	{
		None,
		Build,
		Chip,
		Debug,
		Warning,
		Package,
		Upgrade,
		Linux,
		Test,
		Sync,
		CMake,
	}
}
