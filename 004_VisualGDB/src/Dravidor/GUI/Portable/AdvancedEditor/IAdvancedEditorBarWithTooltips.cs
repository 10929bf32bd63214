namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A line-level editor bar that gives tooltips for its lines; it is the element source of its
	/// own line elements.
	/// </summary>
	public interface IAdvancedEditorBarWithTooltips : ILineLevelAdvancedEditorBar, IAdvancedEditorElementSource
	{
		void ProvideTooltipContent(ProvideTooltipContentEventArgs e, IInstructionNode matchedLine);
	}
}
