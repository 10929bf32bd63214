using System;

/// <summary>
/// The kind of a symbol or search result as the engine and the code jumps report it. The low byte
/// (mask j) is the kind; the bits above it are flags.
/// </summary>
[Flags]
public enum CursorCategory
{
	Unknown = 0,
	Inheritance = 1,
	Overrides = 2,
	Calls = 3,
	CodeData = 4,
	Lifecycle = 5,
	Instances = 6,
	TypeReferences = 7,
	Implementations = 8,
	Definition = 9,
	Field = 10,
	StaticField = 11,
	Method = 12,
	StaticMethod = 13,
	Argument = 14,
	Local = 15,
	/// <summary>
	/// A global variable.
	/// </summary>
	h = 16,
	/// <summary>
	/// A quick-info entry.
	/// </summary>
	l = 17,
	p = 18,
	Keyword = 19,
	Text = 20,
	Symbol = 21,
	/// <summary>
	/// The mask of the kind.
	/// </summary>
	j = 0xFF,
	TypeReference = 0x100,
	Unresolved = 0x200,
	/// <summary>
	/// A virtual source that keeps its own path (CppSession.SelectPath).
	/// </summary>
	a = 0x20000,
}
