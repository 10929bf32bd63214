using System;

/// <summary>
/// What the code-sense engine computes at a position: completions, a tooltip and its parts, or
/// the extent of the symbol there. CppSession adds SymbolRange (1024) for every range query.
/// </summary>
[Flags]
public enum CompletionFlags
{
	Default = 0,
	/// <summary>
	/// A plain symbol lookup (CppSession.CreateSymbolQuery).
	/// </summary>
	b = 0x1,
	TemplateBrackets = 0x2,
	PreprocessorCompletions = 0x4,
	FilterNonExistentFunctions = 0x8,
	ShowExceptionStatement = 0x10,
	Tooltip = 0x20,
	TooltipDocumentation = 0x40,
	TooltipDeclaration = 0x80,
	TooltipOverloads = 0x100,
	/// <summary>
	/// The lookup is for a postfix expression (after '.' or '->').
	/// </summary>
	l = 0x200,
	SymbolRange = 0x400,
	/// <summary>
	/// Results that do not match the prefix are pruned.
	/// </summary>
	r = 0x800,
}
