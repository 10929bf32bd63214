namespace ZalmeZa.SymbolIndexes
{
	/// <summary>
	/// The kind of a name in the symbol index, by which searches filter their results.
	/// </summary>
	public enum IndexableNameSubtype
	{
		None,
		[Template("Namespace")]
		Namespace,
		[Template("Class")]
		Class,
		[Template("Function")]
		Function,
		[Template("Variable")]
		Variable,
		[Template("Constant")]
		Constant,
	}
}
