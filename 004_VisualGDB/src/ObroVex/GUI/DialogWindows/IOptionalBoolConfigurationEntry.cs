/*
 * Adds a nullable IsChecked to IConfigurationEntry, so an entry can be checked, unchecked or unset
 * (null).
 */
namespace ObroVex.GUI.DialogWindows
{
	public interface IOptionalBoolConfigurationEntry : IConfigurationEntry
	{
		bool? IsChecked { get; set; }
	}
}
