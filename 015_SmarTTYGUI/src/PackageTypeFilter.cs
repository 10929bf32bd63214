/*
 * Choices for filtering the package list, each with a display label.
 */
namespace SmarTTY.GUI
{
	public enum PackageTypeFilter
	{
		[DisplayText("All")]
		All,

		[DisplayText("Installed packages")]
		Installed,

		[DisplayText("Updates")]
		Updates
	}
}
