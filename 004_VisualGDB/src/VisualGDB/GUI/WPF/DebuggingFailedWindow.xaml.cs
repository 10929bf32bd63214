using System;
using System.Windows;

namespace VisualGDB.GUI.WPF
{
	/// <summary>
	/// Tells the user that a debugging session failed: the error that stopped its start, or that
	/// GDB crashed or the program ended with no breakpoint hit, with what the session's consoles
	/// (GDB, the gdbserver, the program) printed. The second kind can be turned off (DoNotShowAgain,
	/// which the caller saves).
	/// </summary>
	public partial class DebuggingFailedWindow : Window
	{
		public string Message { get; }
		public string LogText { get; }
		public Visibility LogVisibility => string.IsNullOrEmpty(LogText) ? Visibility.Collapsed : Visibility.Visible;
		public Visibility DoNotShowAgainVisibility { get; }
		public bool DoNotShowAgain { get; set; }

		public DebuggingFailedWindow(Exception error, GdbLogSink log)
			: this(error?.Message ?? "The debugging session could not be started.", log, false)
		{
		}

		public DebuggingFailedWindow(bool gdbCrashed, GdbLogSink log)
			: this(gdbCrashed
				  ? "GDB has exited unexpectedly. The output of the session below may show the reason."
				  : "The debugging session has ended without stopping at any breakpoint. Check that the program was built with debug symbols and that the breakpoints are set in code that runs.",
				  log, true)
		{
		}

		DebuggingFailedWindow(string message, GdbLogSink log, bool canSuppress)
		{
			Message = message;
			LogText = string.Join(Environment.NewLine, log?.GetLogLines(null) ?? new string[0]);
			DoNotShowAgainVisibility = canSuppress ? Visibility.Visible : Visibility.Collapsed;
			DataContext = this;
			InitializeComponent();
		}

		void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
