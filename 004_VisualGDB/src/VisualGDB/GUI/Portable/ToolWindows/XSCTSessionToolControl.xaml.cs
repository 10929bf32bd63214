/*
 * A WPF tool window that shows an XSCT session's traffic in a console control and sends lines
 * typed there back as commands. The nested ControllerImpl keeps the attached session, subscribes
 * to its line and running-command events, and exposes ActiveCommandText, CanRunCommands and
 * HasSession for binding. Each received line is re-raised by the controller and appended by the
 * control. Attaching a different session clears the console, and a disposed session detaches
 * itself through AppHost.Invoke.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF;
using MeldeTia.Tools;
using GalleRio.GUI;
using GardaTec;

namespace VisualGDB.GUI.Portable.ToolWindows
{
	/// <summary>
	/// Interaction logic for XSCTSessionToolControl.xaml
	/// </summary>
	public partial class XSCTSessionToolControl : UserControl, IToolWindowBase
	{
		/// <summary>
		/// The control is made by its ControllerImpl, the model that the package's XSCT Session
		/// window hosts; the XAML binds to Controller, so it is set first.
		/// </summary>
		public XSCTSessionToolControl(ControllerImpl controller)
		{
			Controller = controller;
			InitializeComponent();
			// Lines are appended with the worker-thread method, since the session's events may
			// come from another thread.
			Controller.XSCTLineReceived += Controller_XSCTLineReceived;
		}

		private void Controller_XSCTLineReceived(XsctLineType lineType, XsctDirection direction, string line, bool isInternalCommand, DateTime timestamp)
		{
			fastGDBConsole1.AppendLineFromWorkerThread(lineType, direction, line, line, isInternalCommand, timestamp);
		}

		public class ControllerImpl : ObservableBase, IPortableToolWindow
		{
			string _ActiveCommandText;
			XsctSession _Session;
			readonly XSCTSessionToolControl _Control;

			/// <summary>
			/// The window's model: makes the control that shows the XSCT console. The services are
			/// the package's; the session comes later through AttachSession.
			/// </summary>
			public ControllerImpl(ServiceContainer services)
			{
				_Control = new XSCTSessionToolControl(this);
			}

			public string Name => "XSCT Session";

			public object Control => _Control;

			/// <summary>
			/// The caption never changes.
			/// </summary>
			public event EventHandler TitleChanged { add { } remove { } }

			/// <summary>
			/// A focused window gives the keyboard to the console's command line.
			/// </summary>
			public void OnFocusStateChanged(FocusState newState)
			{
				if (newState == FocusState.Focused)
					_Control.fastGDBConsole1.Focus();
			}

			/// <summary>
			/// Shows the session's XSCT traffic in the console, clearing it for a new session.
			/// </summary>
			public void AttachSession(XsctSession session) => _Control.AttachSession(session);

			public string ActiveCommandText => _ActiveCommandText;

			/// <summary>
			/// A null command means the session is idle; any other value sets the status text and
			/// makes CanRunCommands false.
			/// </summary>
			private void _Session_RunningCommandChanged(string cmd)
			{
				if (cmd == null)
					_ActiveCommandText = null;
				else
					_ActiveCommandText = $"Running '{cmd}'...";

				OnPropertyChanged(nameof(ActiveCommandText));
				OnPropertyChanged(nameof(CanRunCommands));
			}

			public bool CanRunCommands => _ActiveCommandText == null;

			public bool HasSession => _Session != null;

			public void AttachSession(XsctSession session, out bool resetContent)
			{
				// True whenever the session differs, including a switch to null, so the caller
				// knows to clear the console.
				resetContent = _Session != session;
				if (_Session == session)
					return;

				// The old session's handlers are removed so its lines stop reaching this window.
				if (_Session != null)
				{
					_Session.RunningCommandChanged -= _Session_RunningCommandChanged;
					_Session.XSCTLineReceived -= _Session_XSCTLineReceived;
				}


				_Session = session;

				if (_Session != null)
				{
					_Session.RunningCommandChanged += _Session_RunningCommandChanged;
					_Session.XSCTLineReceived += _Session_XSCTLineReceived;
				}

				if (session != null)
					session.Disposed += (s, e) => { AppHost.Invoke(() => { if (s == _Session) AttachSession(null, out _); }); };

				OnPropertyChanged(nameof(HasSession));
			}

			public event XsctLineReceivedHandler XSCTLineReceived;

			private void _Session_XSCTLineReceived(XsctLineType lineType, XsctDirection direction, string line, bool isInternalCommand, DateTime timestamp)
			{
				// Relays to the control, which subscribed in its constructor.
				XSCTLineReceived?.Invoke(lineType, direction, line, isInternalCommand, timestamp);
			}

			public void RunUserCommand(string line)
			{
				try
				{
					// With no session attached the line is dropped; errors are shown in a dialog
					// rather than passed to the console.
					_Session?.RunUserCommand(line);
				}
				catch (Exception ex)
				{
					Dialogs2.ShowException(ex);
				}
			}

			internal void CancelRunningCommand()
			{
				try
				{
					_Session?.CancelAndAbandonActiveCommand();
				}
				catch (Exception ex)
				{
					Dialogs2.ShowException(ex);
				}
			}
		}

		public ControllerImpl Controller { get; }

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowActivating()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}

		private void fastGDBConsole1_LineSent(GDBSessionControl console, string line)
		{
			Controller.RunUserCommand(line);
		}

		internal void AttachSession(XsctSession session)
		{
			// The console is cleared only when the session actually changed.
			Controller.AttachSession(session, out bool resetContent);
			if (resetContent)
				fastGDBConsole1.ResetContentFromWorkerThread();
		}

		private void CancelCommand_Click(object sender, RoutedEventArgs e)
		{
			Controller.CancelRunningCommand();
		}

		private void ClearContents_Click(object sender, RoutedEventArgs e)
		{
			fastGDBConsole1.ResetContentFromWorkerThread();
		}

		private void SaveLog_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new Microsoft.Win32.SaveFileDialog()
			{
				Title = "Save XSCT log",
				Filter = "Log files|*.log",
				DefaultExt = ".log",
			};
			
			if (dlg.ShowDialog() == true)
				File.WriteAllLines(dlg.FileName, fastGDBConsole1.ExportContents().ArraySelect(l => l.RawLine));
		}
	}
}
