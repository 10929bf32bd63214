/// <summary>
/// One line of an editor view (a text line, a disassembled instruction, a folded block), as the
/// presenter lays it out.
/// </summary>
public interface IInstructionNode
{
	/// <summary>
	/// The presenter that currently shows the line; the view only keeps it for the presenter.
	/// </summary>
	LinePresenterBase Presenter { get; set; }

	/// <summary>
	/// The position of a character offset in the line's text: the element that holds it and the
	/// offset inside that element. An offset on the boundary of two elements goes to the one the
	/// side names.
	/// </summary>
	CharPosition GetTokenAt(int offset, OffsetSide side = OffsetSide.End);

	/// <summary>
	/// The line number as the line number bar shows it.
	/// </summary>
	string DisplayNumber { get; }

	/// <summary>
	/// The state the line status bar shows for the line.
	/// </summary>
	LineStatus2 Highlight { get; }

	/// <summary>
	/// What is attached to the line; with all set, also what is attached to the lines folded
	/// into it.
	/// </summary>
	System.Collections.Generic.IEnumerable<LineElement2> GetSpans(bool all);

	TextFragmentFlags Flags { get; }
}
