using VisualGDB.Backend.Subsystems;

/// <summary>
/// A subsystem that builds the project with code coverage: it tells where the build leaves the
/// coverage notes and where the program writes its coverage data at run time.
/// </summary>
internal interface CoverageProvider
{
	/// <summary>
	/// Null when the project's build settings do not tell the directories.
	/// </summary>
	CodeCoverageInfo GetCodeCoverageInfo(PathSegments context);
}
