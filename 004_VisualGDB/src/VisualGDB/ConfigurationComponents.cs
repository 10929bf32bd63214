using System;

namespace VisualGDB
{
	/// <summary>
	/// The parts of the project settings that one VisualGDBConfiguration entry overrides or extends.
	/// </summary>
	[Flags]
	public enum ConfigurationComponents
	{
		VisualGDBProject = 1,
		BuildSettings = 2,
		DebugSettings = 4,
		ProjectExtension = 8,
		BuildExtension = 16,
	}
}
