/// <summary>
/// The low nibble of an AccessFlagSet whose flag f is clear: what kind of declaration it is.
/// </summary>
public enum AssignmentKind
{
	/// <summary>
	/// A definition (CppSession.SymbolInfo.IsDefinition).
	/// </summary>
	h = 0,
	/// <summary>
	/// A resolved include or declaration (CppSession.IncludeEntry.IsResolved).
	/// </summary>
	i = 1,
	/// <summary>
	/// A declaration that is not a definition.
	/// </summary>
	j = 2,
}
