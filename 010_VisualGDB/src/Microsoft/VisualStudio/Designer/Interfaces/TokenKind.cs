using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public enum TokenKind
{
	/// <summary>
	/// Unknown, Keyword and Identifier take their values from the aliases declared at the end (0,
	/// 1, 2). C# allows this forward reference, and changing an alias renumbers its partner too.
	/// </summary>
	Unknown = Unknown2,
	Keyword = Keyword2,
	Identifier = Identifier2,
	Number = 3,
	String = 4,
	Char = 5,
	Comment = 6,
	Operator = 7,
	Punctuation = 8,
	Preprocessor = 9,
	Whitespace = 10,
	Literal = 11,
	Attribute = 12,
	Directive = 13,
	Label = 14,
	Macro = 15,
	Type = 16,
	Namespace = 17,
	Variable = 18,
	Method = 19,
	Property = 20,
	Event = 21,
	Constant = 22,
	Error = 23,
	Warning = 24,
	Note = 25,
	EndOfLine = 26,
	/// <summary>
	/// Namespace2 shares 17 with Namespace, so ToString and Enum.GetName may return either name. A
	/// switch cannot list both as separate cases.
	/// </summary>
	Namespace2 = 17,
	/// <summary>
	/// Like the two aliases after it, this duplicates a value declared above, so parsing or
	/// printing can yield either name of the pair.
	/// </summary>
	Unknown2 = 0,
	Keyword2 = 1,
	Identifier2 = 2
}
