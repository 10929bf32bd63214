namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Why the editor wants to move keyboard focus (OverlayController.TryLock).
	/// </summary>
	public enum FocusReason
	{
		/// <summary>
		/// A popup of the editor closed and focus goes back to the text.
		/// </summary>
		TextEditorRefocus,
	}
}
