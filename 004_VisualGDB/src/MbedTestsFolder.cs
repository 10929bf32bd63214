/// <summary>
/// The "Tests" folder of an mbed target or library in the project tree (MbedTestsFolderNode shows
/// it): the unit tests found in its folder, with the test binary built for each.
/// </summary>
internal class MbedTestsFolder : IIdentifiable
{
	public readonly ProjectAnalysisResult Context;

	public readonly LibrarySourceBase Library;

	/// <summary>
	/// The target or library node that the tests belong to (a new test goes into its folder).
	/// </summary>
	public readonly BuildTarget2 Owner;

	public MbedTestsFolder(ProjectAnalysisResult context, LibrarySourceBase library, BuildTarget2 owner)
	{
		Context = context;
		Library = library;
		Owner = owner;
	}

	public string UniqueID => Library.BaseFolder?.Path + ":tests";
}
