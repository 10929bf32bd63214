namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// An editor bar that shows one element per line: the editor asks its element source for them in
	/// each layout pass and places them on the bar's destination.
	/// </summary>
	public interface ILineLevelAdvancedEditorBar : IAdvancedEditorBar
	{
		IAdvancedEditorElementSource ElementSource { get; }

		ILineRelatedElementDestination ElementDestination { get; }
	}
}
