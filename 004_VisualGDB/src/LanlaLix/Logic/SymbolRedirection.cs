namespace LanlaLix.Logic
{
	/// <summary>
	/// Redirection of ELF symbols: references to an existing function are pointed at another one
	/// that the runtime library provides.
	/// </summary>
	public class SymbolRedirection
	{
		/// <summary>
		/// One redirected symbol: ExistingSymbol is replaced by NewSymbol. When ExistingSymbol is
		/// not in the ELF file, MissingSymbolHint tells the user what to fix, unless
		/// IgnoreIfMissing is set.
		/// </summary>
		public class RedirectionRule
		{
			public string ExistingSymbol;
			public string NewSymbol;
			public string MissingSymbolHint;
			public bool IgnoreIfMissing;

			public override string ToString() => ExistingSymbol + " => " + NewSymbol;
		}
	}
}
