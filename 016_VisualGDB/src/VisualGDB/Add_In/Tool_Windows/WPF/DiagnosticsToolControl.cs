using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The diagnostics console (Tools > Show diagnostics console): shows the lines of the internal
	/// diagnostic log (Diagnostics2.Log, which writes them to the trace listeners) from the moment
	/// the window is created until it is closed.
	/// </summary>
	public class DiagnosticsToolControl : UserControl, IToolWindowBase
	{
		readonly TextBox _Output;
		readonly LogListener _Listener;

		public DiagnosticsToolControl()
		{
			_Output = new TextBox
			{
				IsReadOnly = true,
				AcceptsReturn = true,
				TextWrapping = System.Windows.TextWrapping.NoWrap,
				FontFamily = new FontFamily("Consolas"),
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			};
			Content = _Output;
			_Listener = new LogListener(this);
			Trace.Listeners.Add(_Listener);
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		/// <summary>
		/// The text of the console so far.
		/// </summary>
		public string Text => _Output.Text;

		/// <summary>
		/// Log lines come from any thread; they are appended on the control's thread, in order.
		/// </summary>
		void AppendLineFromAnyThread(string line)
		{
			if (Dispatcher.CheckAccess())
				AppendLine(line);
			else
				Dispatcher.BeginInvoke(new Action(() => AppendLine(line)), DispatcherPriority.Background);
		}

		void AppendLine(string line)
		{
			_Output.AppendText(line + Environment.NewLine);
			_Output.ScrollToEnd();
		}

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}

		/// <summary>
		/// A closed console stops listening, so the log is not kept for a window that is gone.
		/// </summary>
		public void OnToolWindowClosed()
		{
			Trace.Listeners.Remove(_Listener);
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}

		class LogListener : TraceListener
		{
			readonly DiagnosticsToolControl _Owner;
			string _Pending = "";

			public LogListener(DiagnosticsToolControl owner)
			{
				_Owner = owner;
			}

			/// <summary>
			/// Text written without a line end is held until the line is complete.
			/// </summary>
			public override void Write(string message)
			{
				lock (this)
					_Pending += message;
			}

			public override void WriteLine(string message)
			{
				string line;
				lock (this)
				{
					line = _Pending + message;
					_Pending = "";
				}
				_Owner.AppendLineFromAnyThread(line);
			}
		}
	}
}
