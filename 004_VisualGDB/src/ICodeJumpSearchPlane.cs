using CppProjectEngine.CodeJumps;

/// <summary>
/// A plane of the code-jumps lookup (quick info, references, one per reference kind): what it
/// can look up for a symbol, how its search results are labelled, and which search it runs.
/// </summary>
public interface ICodeJumpSearchPlane : ICodeJumpPlane
{
	bool IsEnabled { get; }
	string BuildText(SymbolKind kind, int firstCount, int secondCount, bool withPrefix);
	string GetKind(SymbolKind kind);
	bool CanNavigate(SymbolKind kind);
	CursorCategory Category { get; }
	bool IsSameKind(ICodeJumpSearchPlane other);
}
