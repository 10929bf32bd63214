/// <summary>
/// The folder items that an mbed target shows beside its sources: its "Libraries" folder.
/// </summary>
internal static class MbedConfigNodes
{
	/// <summary>
	/// The "Libraries" folder of the target whose code-model source is buildData; null for a
	/// target without one (no folder is shown).
	/// </summary>
	public static IIdentifiable Create(ProjectAnalysisResult context, LibraryBuildData buildData)
	{
		if (buildData == null)
			return null;
		return new MbedProjectSettings(context, buildData);
	}
}
