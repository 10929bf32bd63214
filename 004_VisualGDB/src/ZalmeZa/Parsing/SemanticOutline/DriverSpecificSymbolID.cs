namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// A symbol identifier in the form that one language driver gives it; compared by its raw string.
	/// </summary>
	public struct DriverSpecificSymbolID
	{
		public string RawName;
	}
}
