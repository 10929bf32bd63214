/// <summary>
/// A tool window that can show a symbol of the project's built program (the memory explorer, which
/// the embedded resource node's "Go To Memory Explorer" opens at the resource's symbol; the
/// resource is only there when the program links it in).
/// </summary>
public interface ISymbolNavigator
{
	/// <summary>
	/// Shows the symbol of that name (at that address; 0 when not known); false when the program
	/// has no such symbol.
	/// </summary>
	bool NavigateToSymbol(string symbolName, ulong address);
}
