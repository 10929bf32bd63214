namespace ZalmeZa.SymbolIndexes
{
	/// <summary>
	/// A name as the symbol index keeps it: its text, its kind and the scope that holds it (null at
	/// the top).
	/// </summary>
	public struct IndexableName
	{
		public string Text;
		public IndexableNameSubtype Subtype;
		public string Scope;

		public void Initialize(string text, IndexableNameSubtype subtype, string scope)
		{
			Text = text;
			Subtype = subtype;
			Scope = scope;
		}

		public override string ToString() => Scope == null ? Text : Scope + "::" + Text;
	}
}
