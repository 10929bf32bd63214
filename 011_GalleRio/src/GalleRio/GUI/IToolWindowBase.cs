using System;

namespace GalleRio.GUI
{
	/// <summary>
	/// Common lifecycle callbacks raised by the host for every tool window.
	/// </summary>
	public interface IToolWindowBase
	{
		bool IsEnabled { get; }
		event EventHandler<TitleChangedEventArgs> TitleChanged;
		void OnToolWindowActivating();

		/// <summary>
		/// The window may be disabled at any point in time. This function will be called in an arbitrary thread
		/// as opposed to the UI thread.
		/// </summary>
		void OnWindowDisablingFromArbitraryThread();
		void OnShownViaMenuCommand();
		void OnToolWindowClosed();
		void OnToolWindowVisibilityChanged(bool isVisible);

		/// <summary>
		/// Toggles the window's loading state while content is still being loaded.
		/// </summary>
		void SetLoadInProgressStatus(bool loadInProgress);
	}
}
