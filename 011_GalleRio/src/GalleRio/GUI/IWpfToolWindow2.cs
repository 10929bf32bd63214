using System;

namespace GalleRio.GUI
{
	/// <summary>
	/// Extended version of IWpfToolWindow which supports changing title and callback when closed
	/// </summary>
	public interface IWpfToolWindow2 : IWpfToolWindow
	{
		/// <summary>
		/// Raised when the window has a new title.
		/// </summary>
		event Action<string> TitleChanged;

		/// <summary>
		/// Called when the window is closed.
		/// </summary>
		void OnWindowClosed();
	}
}
