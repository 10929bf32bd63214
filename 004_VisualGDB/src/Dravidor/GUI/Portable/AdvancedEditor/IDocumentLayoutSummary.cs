namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The outcome of one layout pass over the document: the lines it showed, top to bottom.
	/// </summary>
	public interface IDocumentLayoutSummary
	{
		ILineLayoutSummary[] RenderedLines { get; }

		ITextBuffer Document { get; }
	}
}
