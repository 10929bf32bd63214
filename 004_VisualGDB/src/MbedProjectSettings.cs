/// <summary>
/// The "Libraries" folder of an mbed target in the project tree (LibrariesFolderNode shows it):
/// the libraries built into the target and those that mbed is still adding, shown as
/// "(loading...)" until the next analysis.
/// </summary>
internal class MbedProjectSettings : IIdentifiable
{
	public readonly ProjectAnalysisResult Context;

	public readonly LibraryBuildData BuildData;

	public MbedProjectSettings(ProjectAnalysisResult context, LibraryBuildData buildData)
	{
		Context = context;
		BuildData = buildData;
	}

	/// <summary>
	/// The names of the libraries that an mbed command is adding (the target hides them until mbed
	/// has finished).
	/// </summary>
	public string[] LoadingLibraries => BuildData.LibrariesToRemove;

	public string UniqueID => BuildData.BaseFolder?.Path + ":libraries";
}
