using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// How one line came out of the last layout pass, as the editor's bars see it.
	/// </summary>
	public interface ILineLayoutSummary
	{
		IInstructionNode Line { get; }

		Rect InlineRectangleRelativeToTextArea { get; }
	}
}
