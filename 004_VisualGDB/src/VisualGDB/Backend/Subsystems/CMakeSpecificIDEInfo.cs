namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// What the IDE knows about a CMake project beyond the common debugging info: the selected
	/// configuration and target and the files CMake reads.
	/// </summary>
	public class CMakeSpecificIDEInfo : SpecificIDEInfoBase
	{
		public string CurrentConfiguration;
		public string[] AllCMakeFiles;

		/// <summary>
		/// Full path of the target to run or debug; null selects the project's startup target.
		/// </summary>
		public string SpecificTargetName;
		public bool HasUnitTests;
	}
}
