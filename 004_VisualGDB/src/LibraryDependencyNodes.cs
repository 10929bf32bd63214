/// <summary>
/// The folder items that an mbed target or library shows beside its sources: its "Tests" folder.
/// </summary>
internal static class LibraryDependencyNodes
{
	/// <summary>
	/// The "Tests" folder of the target or library whose code-model source is library; null when
	/// no unit test was found for it (no folder is shown).
	/// </summary>
	public static IIdentifiable Create(ProjectAnalysisResult context, LibrarySourceBase library, BuildTarget2 owner)
	{
		if (library?.TestCases == null || library.TestCases.Count == 0)
			return null;
		return new MbedTestsFolder(context, library, owner);
	}
}
