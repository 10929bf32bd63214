namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// What the IDE passes on about a project when its properties are edited: the build
	/// information, and the directories that hold the KConfig files of its components.
	/// </summary>
	public class IDELevelProjectInfoForPropertyEditing : IDELevelProjectInfoForBuilding
	{
		public string[] KConfigDirectories;
	}
}
