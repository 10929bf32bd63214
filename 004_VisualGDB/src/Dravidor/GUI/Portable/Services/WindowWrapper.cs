using System.Windows;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// Follows one WPF window for its GUI service: the service learns when the window is shown
	/// and closed, so that it knows which of its windows can own a new dialog.
	/// </summary>
	public class WindowWrapper
	{
		protected readonly PortableGUIService _Service;
		public readonly Window Window;

		/// <summary>
		/// When set, the window counts as one of the service's open windows from the moment it is
		/// wrapped, before it is shown.
		/// </summary>
		protected bool RegisterAsPending
		{
			get => _RegisterAsPending;
			set
			{
				_RegisterAsPending = value;
				if (value)
					_Service.RegisterOpenWindow(this);
			}
		}

		private bool _RegisterAsPending;

		public WindowWrapper(PortableGUIService service, Window window)
		{
			_Service = service;
			Window = window;
		}

		protected void ReportWindowShowing()
		{
			LogLine($"Showing window '{Window.Title}'");
			_Service.RegisterOpenWindow(this);
		}

		protected void ReportWindowClosed()
		{
			LogLine($"Closed window '{Window.Title}'");
			_Service.UnregisterWindow(this);
		}

		protected void LogLine(string line) => _Service.LogLine(line);
	}
}
