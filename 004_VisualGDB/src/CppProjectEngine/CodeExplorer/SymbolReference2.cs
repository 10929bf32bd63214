namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// One symbol that a semantic search starts from: its entry ID in the global symbol database
	/// (uint.MaxValue when only the name is known) and its name.
	/// </summary>
	public class SymbolReference2
	{
		public readonly uint ID;
		public readonly string Name;

		public SymbolReference2(uint id, string name)
		{
			ID = id;
			Name = name;
		}
	}
}
