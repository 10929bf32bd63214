/// <summary>
/// What the code-model query of an embedded project found: the code model read from the build,
/// the directory its relative paths start from, and the target the project builds.
/// </summary>
internal class ProjectAnalysisResult
{
	/// <summary>
	/// The directory that the model's relative paths start from.
	/// </summary>
	public FolderInfo Folder;

	public CodeModel2 CodeModel;

	/// <summary>
	/// The executable the project builds, or null when the build reported none.
	/// </summary>
	public CodeModel2.ItemTreeNode PrimaryTarget;
}
