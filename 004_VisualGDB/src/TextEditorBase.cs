using System.Collections.Generic;

/// <summary>
/// The model behind an advanced editor view: its lines in display order, the elements of each
/// line, how two positions compare and where the view is scrolled to.
/// </summary>
public abstract class TextEditorBase
{
	public abstract IScrollable Viewport { get; }

	/// <summary>
	/// How the view splits a selection between its panes; null when it shows selections as they
	/// are.
	/// </summary>
	public virtual ISelectionStyle Style => null;

	/// <summary>
	/// The split layout when the view shows two versions of its lines side by side; null when it
	/// shows one.
	/// </summary>
	public virtual WordWrapMarginCache WordWrapMarginCache => null;

	/// <summary>
	/// Negative when first comes before second, 0 when both are the same place, null when they
	/// cannot be compared (a position outside this view).
	/// </summary>
	public abstract int? CompareLocations(CharPosition first, CharPosition second);

	/// <summary>
	/// The lines from the one offset lines away from start (null: the first line for a positive
	/// step, the last for a negative one), every step-th line in the step's direction. With
	/// clampToEnds a start beyond an end gives that end line alone.
	/// </summary>
	public abstract IEnumerable<IInstructionNode> EnumerateLines(IInstructionNode start, int offset, int step, bool clampToEnds);

	/// <summary>
	/// The elements of a line from the one offset elements away from start (null: the first for a
	/// positive step, the last for a negative one), every step-th element in the step's direction.
	/// </summary>
	public abstract IEnumerable<LineElement> RenderLine(IInstructionNode line, LineElement start, int offset, int step);
}
