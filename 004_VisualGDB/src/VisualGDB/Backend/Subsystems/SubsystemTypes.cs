/*
 * Shared subsystem types: built test binaries, coverage directory mappings across machines, target
 * kinds, property page sizing and a three-state flag.
 */
namespace VisualGDB.Backend.Subsystems
{
	public struct BuiltTestBinary
	{
		public string FullPath;
		public string SourceDirectory;
	}

	public struct CoverageDirectorySet
	{
		public string BuildTimeDirectoryOnBuildMachine;
		public string BaseDirectoryOnWindowsMachine;
		public string RunTimeDirectoryOnTarget;
		public string AlternativeNoteFileDirectoryOnBuildMachine;
	}

	public enum ProjectTargetType
	{
		Executable,
		StaticLibrary,
		SharedLibrary,
	}

	enum PropertyPageAutoSizeMode
	{
		Stretch,
		DockOnTopAndPlaceInsideScrollViewer,
	}

	/// <summary>
	/// Unknown is zero, so a default TriState means neither false nor true.
	/// </summary>
	public enum TriState
	{
		Unknown,
		False,
		True,
	}
}
