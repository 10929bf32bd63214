namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Adds presenters of its own (highlights, buttons, annotations) to the lines of an editor.
	/// </summary>
	public interface IAdvancedEditorElementSource
	{
		/// <summary>
		/// Null when the source adds nothing in this pass.
		/// </summary>
		IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx);
	}
}
