/// <summary>
/// How the source files of a tree node are grouped into folders: sorted by name, and whether a
/// folder whose only child is another folder is merged with it ("src/core").
/// </summary>
public struct SortOptions
{
	public bool Sort;
	public bool MergeSingleFolders;

	public static readonly SortOptions Default = new SortOptions { Sort = true };
}
