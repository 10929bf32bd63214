namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// An editor bar that draws along several lines at once and is told where the lines went after
	/// each layout pass.
	/// </summary>
	public interface IMultiLineEditorUIElement
	{
		void OnLayoutPassCompleted(IDocumentLayoutSummary summary);
	}
}
