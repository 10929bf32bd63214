
/*
 * Highlight kinds for code references, and text kinds for diffs.
 */
namespace ZalmeZa.Tools
{
	public enum CodeReferenceHighlightKind
	{
		None,
		Normal,
		Write,
		Macro,
		MacroWrite,
		InactiveText,
	}

	public enum DiffTextKind
	{
		Normal,
		New,
		Removed,
	}
}
