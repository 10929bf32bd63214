using System;

/// <summary>
/// Flags of a value that the engine exports as text (TaggedText).
/// </summary>
[Flags]
public enum VarFlags
{
	None = 0,
	/// <summary>
	/// The value has members or elements of its own.
	/// </summary>
	HasAnyChildren = 1,
}
