/*
 * Yields enum-tagged EnumSpan blocks, along with an integer Generation value.
 */
using System.Collections.Generic;

public interface IHighlighter<TEnum> where TEnum : struct, System.Enum
{
	int Generation { get; }
	IEnumerable<EnumSpan<TEnum>> GetHighlightBlocks();
}
