/// <summary>
/// The services that the IDE session gives out by kind (SettingsFileFilter.GetService).
/// </summary>
public enum ServiceKind
{
	/// <summary>
	/// Shows a symbol of the project's built program (ISymbolNavigator).
	/// </summary>
	SymbolNavigator,
}
