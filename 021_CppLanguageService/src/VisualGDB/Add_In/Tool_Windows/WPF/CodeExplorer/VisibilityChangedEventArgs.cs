using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// Raised by a Code Explorer view's details pane when the window that holds it is shown or
	/// hidden (ICodeExplorerDetailsView.OnIsVisibleChanged).
	/// </summary>
	public class VisibilityChangedEventArgs : EventArgs
	{
		public readonly bool IsVisible;

		public VisibilityChangedEventArgs(bool isVisible)
		{
			IsVisible = isVisible;
		}
	}
}
