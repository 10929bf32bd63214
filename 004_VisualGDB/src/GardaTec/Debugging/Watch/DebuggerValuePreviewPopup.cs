using System.Windows.Controls.Primitives;

namespace GardaTec.Debugging.Watch
{
	/// <summary>
	/// The sizes of the popups that show a value in detail.
	/// </summary>
	public static class DebuggerValuePreviewPopup
	{
		/// <summary>
		/// The compact theme keeps a detail popup smaller.
		/// </summary>
		public static void ApplyDetailPopupSize(Popup popup, bool compactTheme)
		{
			popup.MaxWidth = compactTheme ? 400 : 600;
			popup.MaxHeight = compactTheme ? 300 : 450;
		}
	}
}
