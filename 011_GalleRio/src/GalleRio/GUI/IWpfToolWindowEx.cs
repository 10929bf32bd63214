using System;
using System.Windows;

namespace GalleRio.GUI
{
	/// <summary>
	/// this must be implemented on WPF tool window that wants to receive title update events
	/// </summary>
	public interface IWpfToolWindowEx : IWpfToolWindow
	{
		/// <summary>
		/// fired when the tab's text changes.
		/// </summary>
		event Action<string> TitleChanged;

		/// <summary>
		/// when window that implements this is closed, you must call this method
		/// </summary>
		void OnWindowClosed();
	}
}
