/// <summary>
/// Why the Find Symbol Results tool window is shown: a symbol search has results to present
/// (DebugIntegration.PresentSymbolResults).
/// </summary>
public enum SymbolResultsActivationReason
{
	ShowResults,
}
