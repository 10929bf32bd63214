namespace ZalmeZa.SymbolIndexes
{
	/// <summary>
	/// The kind of a name in the symbol index, by which searches filter their results.
	/// </summary>
	public enum IndexableNameSubtype
	{
		None,
		Namespace,
		Class,
		Function,
		Variable,
		Constant,
	}
}
