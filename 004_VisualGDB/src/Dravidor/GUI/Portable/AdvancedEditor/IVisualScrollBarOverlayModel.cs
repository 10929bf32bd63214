namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Coloured blocks drawn over a scroll bar track, in pixels of the track.
	/// </summary>
	public interface IVisualScrollBarOverlayModel
	{
		/// <summary>
		/// Changes whenever the blocks may have changed.
		/// </summary>
		int Generation { get; }

		/// <summary>
		/// The blocks for a track workAreaLength pixels long showing logicalSize units.
		/// </summary>
		ScrollBarHighlightBlock[] GetHighlightBlocks(int workAreaLength, int logicalSize, ScrollBarTheme theme);

		/// <summary>
		/// The pixel offset of a logical position, by the sizes of the last GetHighlightBlocks call.
		/// </summary>
		int TranslateLogicalPosition(int logicalPosition);
	}
}
