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
}
