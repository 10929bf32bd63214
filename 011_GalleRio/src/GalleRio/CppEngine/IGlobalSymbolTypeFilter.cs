namespace GalleRio.CppEngine
{
	/// <summary>
	/// Symbol type that can be used to narrow the global symbol search
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true, ApplyToMembers = true)]
	public interface IGlobalSymbolTypeFilter
	{
		/// <summary>
		/// Name of the symbol type
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Whether the symbol type is included in the search
		/// </summary>
		bool? IsEnabled { get; set; }
	}
}
