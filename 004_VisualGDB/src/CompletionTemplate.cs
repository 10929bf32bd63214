using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The expression before "." or "->" for which a completion inserts template brackets
/// (CompletionFlags.TemplateBrackets): its range in the line before the cursor. The default value
/// stands for no such expression.
/// </summary>
public struct CompletionTemplate
{
	public readonly SourceRange Range;

	public CompletionTemplate(SourceRange range)
	{
		Range = range;
	}
}
