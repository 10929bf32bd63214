/// <summary>
/// What the code-model query of a WICED project found (WicedLogParser): besides the code model and
/// its primary executable, the SDK toolchain that built it and the directory that the linker's
/// relative paths (scripts, library folders) start from, the one make ran in.
/// </summary>
internal class LinkerInfo : ProjectAnalysisResult
{
	/// <summary>
	/// The directory of the toolchain that built the project (WicedEnvironment.GetToolchain).
	/// </summary>
	public string Toolchain;

	public FolderInfo MakefileFile;
}
