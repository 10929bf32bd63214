/// <summary>
/// Goes to a symbol of the project's built program in the IDE (the embedded resource node's "go to
/// symbol": the resource is only there when the program links it in).
/// </summary>
public interface ISymbolNavigator
{
	/// <summary>
	/// Shows the symbol of that name (at that address; 0 when not known); false when the program
	/// has no such symbol.
	/// </summary>
	bool NavigateToSymbol(string symbolName, ulong address);
}
