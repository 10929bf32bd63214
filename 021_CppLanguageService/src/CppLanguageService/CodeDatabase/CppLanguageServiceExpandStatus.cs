namespace CppLanguageService
{
	/// <summary>
	/// Whether an entry of the hierarchical global symbol list has children, and whether they are shown.
	/// </summary>
	public enum CppLanguageServiceExpandStatus
	{
		Leaf,
		Collapsed,
		Expanded,
	}
}
