using System;
using System.Windows;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	/// <summary>
	/// Resizes a window (or popup) while a resize grip is dragged; disposed when the drag ends.
	/// </summary>
	public interface ISimpleWindowResizer : IDisposable
	{
		/// <summary>
		/// The delta is the total mouse movement since the drag began, in device-independent
		/// units.
		/// </summary>
		void ApplyDelta(Vector delta);
	}
}
