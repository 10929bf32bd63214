namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Where the editor shows an overlay panel (AdvancedEditorPresenter.ShowContentAsOverlay).
	/// </summary>
	public enum OverlaySlot
	{
		TopRight,
	}
}
