/*
 * Declares a DivisionBase subclass that has only an empty constructor.
 */
using System.Runtime.CompilerServices;

internal sealed partial class WordDivider : DivisionBase
{
	public WordDivider()
	{
	}
}
