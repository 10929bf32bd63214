/// <summary>
/// What the language service re-reads after ISolutionManager.ViewOrOpenDocument opened a document:
/// nothing, or everything (a file such as a precompiled header was added that changes how every
/// source file parses).
/// </summary>
public enum ReparseRequestKind
{
	None,
	Full,
}
