namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// One symbol that a semantic search starts from: its entry ID in the global symbol database
	/// (uint.MaxValue when only the name is known), which of its occurrences and its name.
	/// </summary>
	public class SymbolReference2
	{
		public readonly uint ID;
		public readonly ReferenceKinds Kind;
		public readonly string Name;

		public SymbolReference2(uint id, ReferenceKinds kind, string name)
		{
			ID = id;
			Kind = kind;
			Name = name;
		}
	}
}
