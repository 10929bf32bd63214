/// <summary>
/// Decides which entries of a lazily loaded folder the tree shows and what ID a folder level gets.
/// </summary>
public interface IChildResolver
{
	bool ShouldInclude(IRenameable parent, string path, bool isFolder);

	/// <summary>
	/// The ID of the folder level, or null to use its path.
	/// </summary>
	string GetOutputPath(IRenameable level);

	/// <summary>
	/// Lets the resolver change how a folder level is shown: its browse settings and its label.
	/// </summary>
	void PostProcessFile(IRenameable parentLevel, ref BrowseSettings presentationData, ref string customLabel);
}
