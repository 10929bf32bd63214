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
}
