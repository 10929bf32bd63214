using System.Collections.Generic;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// The symbols that the AI sessions' symbol requests were found at (SymbolLocationResolver),
/// kept until the code changes under them (Invalidate: the impact analysis edited code).
/// </summary>
public static class SymbolCache
{
	static readonly object _Sync = new object();
	static readonly Dictionary<string, DiscoveredSymbol> _Symbols = new Dictionary<string, DiscoveredSymbol>();

	/// <summary>
	/// Why the cache was last emptied (for the diagnostics); null before the first time.
	/// </summary>
	public static string LastInvalidationReason { get; private set; }

	public static bool TryGet(string key, out DiscoveredSymbol symbol)
	{
		lock (_Sync)
			return _Symbols.TryGetValue(key, out symbol);
	}

	public static void Add(string key, DiscoveredSymbol symbol)
	{
		lock (_Sync)
			_Symbols[key] = symbol;
	}

	public static void Invalidate(string reason)
	{
		lock (_Sync)
		{
			_Symbols.Clear();
			LastInvalidationReason = reason;
		}
	}
}
