using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The symbols of one lookup that a code model resolves together
/// (ErrorSetProvider.ResolveSymbols): the code model adds what it finds to each symbol's Results.
/// </summary>
public class ResolvedSymbols
{
	public readonly SymbolResolutionBase[] Symbols;

	public ResolvedSymbols(IEnumerable<SymbolResolutionBase> symbols)
	{
		Symbols = symbols.ToArray();
	}

}
