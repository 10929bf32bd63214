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
}
