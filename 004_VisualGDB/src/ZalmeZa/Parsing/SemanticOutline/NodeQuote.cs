using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// The text of one outline node quoted from its document, with the range it was taken from.
	/// </summary>
	public struct NodeQuote
	{
		public readonly SourceRange Range;
		public readonly string[] Lines;

		public NodeQuote(SourceRange range, string[] lines)
		{
			Range = range;
			Lines = lines;
		}
	}
}
