using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// A problem that an AI edit can be asked to fix (one entry of an error set, IOutlineNode): the
	/// message and where in which file it was reported.
	/// </summary>
	public class ActionableReference
	{
		public string FilePath;
		public SourceRange Range;
		public string Message;

		public override string ToString() => Message;
	}
}
