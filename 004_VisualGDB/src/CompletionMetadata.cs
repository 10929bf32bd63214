using System.Runtime.InteropServices;

/// <summary>
/// What the native engine says about a list of completions as a whole.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CompletionMetadata
{
	/// <summary>
	/// Some items start with an underscore (they can be filtered out).
	/// </summary>
	[MarshalAs(UnmanagedType.U1)]
	public bool HasUnderscoredItems;

	/// <summary>
	/// The caret is where a new variable or parameter is being named, so no list is offered
	/// unless it was asked for.
	/// </summary>
	[MarshalAs(UnmanagedType.U1)]
	public bool InArgumentName;

	/// <summary>
	/// The list may have the IDE's code snippets merged into it (a statement can start here).
	/// </summary>
	[MarshalAs(UnmanagedType.U1)]
	public bool MergeSnippets;

	/// <summary>
	/// What the caret follows, as the engine classified it.
	/// </summary>
	public CompletionContextKind ContextKind;
}
