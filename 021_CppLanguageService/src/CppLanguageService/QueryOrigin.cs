namespace CppLanguageService
{
	/// <summary>
	/// Where a page of the global symbol list is read from (GlobalSymbolLookup.QueryFromDB): an
	/// offset from the first entry, from the current page (negative: before it), from the end
	/// (negative: before it), or the entry with the given index in the symbol database.
	/// </summary>
	public enum QueryOrigin
	{
		FromStart,
		Relative,
		FromEnd,
		AtIndex,
	}
}
