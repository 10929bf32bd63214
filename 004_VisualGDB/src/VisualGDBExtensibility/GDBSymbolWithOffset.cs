namespace VisualGDBExtensibility
{
	/// <summary>
	/// A symbol name and how far an address lies past the symbol's start.
	/// </summary>
	public class GDBSymbolWithOffset
	{
		public readonly string SymbolName;
		public readonly ulong Offset;

		public GDBSymbolWithOffset(string symbolName, ulong offset)
		{
			SymbolName = symbolName;
			Offset = offset;
		}

		public override string ToString()
		{
			return Offset == 0 ? SymbolName : string.Format("{0}+{1}", SymbolName, Offset);
		}
	}
}
