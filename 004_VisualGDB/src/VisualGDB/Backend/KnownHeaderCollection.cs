namespace VisualGDB.Backend
{
	/// <summary>
	/// Headers that the code-sense engine knows by name (KnownHeaders.xml): each with the path to
	/// include it by and the symbols it declares, so that a missing symbol can be fixed by including
	/// its header.
	/// </summary>
	public class KnownHeaderCollection
	{
		public KnownHeader[] KnownHeaders;

		public class KnownHeader
		{
			public string IncludePath;
			public ProvidedSymbol[] ProvidedSymbols;
		}

		public class ProvidedSymbol
		{
			public string Name;
		}
	}
}
