using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A layer that arranges its controls in its own arrange pass rather than at once.
	/// </summary>
	public interface ILineRelatedElementDestinationWithDeferredArrangeLoop : ILineRelatedElementDestination
	{
		/// <summary>
		/// False when the control is to be arranged by the caller right away.
		/// </summary>
		bool ScheduleArrange(UIElement control, Rect bounds);
	}
}
