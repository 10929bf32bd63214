/// <summary>
/// The split layout of a view that shows two versions of its lines side by side (left: the
/// primary line, right: the alternate one) and where the splitter stands.
/// </summary>
public abstract class WordWrapMarginCache
{
	/// <summary>
	/// The two sides shown for a line of the view; either may be null.
	/// </summary>
	public abstract ExpandedView GetExpandedView(IInstructionNode line);

	/// <summary>
	/// The splitter's x for a text area this wide; null when the view has no preference (the
	/// editor then splits in the middle).
	/// </summary>
	public abstract int? GetWordWrapMargin(double textAreaWidth, double emSize);

	public struct ExpandedView
	{
		public readonly IInstructionNode Primary;
		public readonly IInstructionNode Alternate;

		public ExpandedView(IInstructionNode primary, IInstructionNode alternate)
		{
			Primary = primary;
			Alternate = alternate;
		}
	}
}
