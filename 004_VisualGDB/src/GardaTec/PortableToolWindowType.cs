namespace GardaTec
{
	/// <summary>
	/// The search tool windows; each one's icon is looked up by its value.
	/// </summary>
	[MeldeTia.Settings.IconEnum("Tool Windows", 16)]
	public enum PortableToolWindowType
	{
		SymbolResults,
		SearchResults,
	}
}
