/// <summary>
/// A target of a project model that the tree shows: an executable, a library or another output.
/// </summary>
public interface BuildTarget
{
	/// <summary>
	/// The full path of the target's output.
	/// </summary>
	string FullPath { get; }
}
