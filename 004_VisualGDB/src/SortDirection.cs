/// <summary>
/// Unsorted is 0, so default and uninitialized SortDirection values mean unsorted.
/// </summary>
public enum SortDirection
{
	Unsorted = 0,
	Ascending = 1,
	Descending = 2,
}
