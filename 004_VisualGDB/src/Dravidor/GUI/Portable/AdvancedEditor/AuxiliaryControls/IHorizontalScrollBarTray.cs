namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
	/// <summary>
	/// The bottom bar of the editor that holds its horizontal scroll bar.
	/// </summary>
	public interface IHorizontalScrollBarTray : IAdvancedEditorBar
	{
		AdvancedScrollBar Bar { get; }

		/// <summary>
		/// Shows or hides the tray.
		/// </summary>
		bool ShouldShow { set; }
	}
}
