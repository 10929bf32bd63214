/*
 * Tags a patched line as new, edited, or of unknown kind.
 */
using Dravidor;
using System.Windows;

namespace ZalmeZa.Parsing.SemanticOutline.Patcher
{
	public enum TaggedLineKind
	{
		Unknown,
		New,
		Edited
	}
}
