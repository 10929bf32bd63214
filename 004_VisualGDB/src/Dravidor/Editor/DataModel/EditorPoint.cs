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

		/// <summary>
		/// A point with no coordinates (the default value, as 004's LocationResult passes it) stands
		/// for the mouse position: the popup opens where the mouse is.
		/// </summary>
		public bool UseMousePosition() => X == 0 && Y == 0;
	}
}
