namespace Dravidor.Editor.DataModel
{
	/// <summary>
	/// A point on the screen where the host shows a popup next to the editor
	/// (ICppProjectServiceHost.ShowEntitySelectionPopup).
	/// </summary>
	public struct EditorPoint
	{
		public double X;
		public double Y;
	}
}
