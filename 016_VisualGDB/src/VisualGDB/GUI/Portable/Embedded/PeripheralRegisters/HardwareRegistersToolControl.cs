using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GardaTec;
using MeldeTia.Tools;

namespace VisualGDB.GUI.Portable.Embedded.PeripheralRegisters
{
	/// <summary>
	/// The Hardware Registers window of an embedded debug session: the registers of the target as
	/// its GDB lists them, with their values in the thread that stopped, read at each stop; the
	/// values that changed since the stop before are marked. Its ControllerImpl is the model that
	/// the package's window hosts.
	/// </summary>
	public class HardwareRegistersToolControl : UserControl
	{
		readonly TextBlock _State = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
		readonly ListBox _Registers = new ListBox { Margin = new Thickness(4) };

		HardwareRegistersToolControl()
		{
			DockPanel.SetDock(_State, Dock.Top);
			var panel = new DockPanel();
			panel.Children.Add(_State);
			panel.Children.Add(_Registers);
			Content = panel;
		}

		void Show(string state, string[] registers)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_State.Text = state;
				_Registers.ItemsSource = registers;
			}));
		}

		public class ControllerImpl : ObservableBase, IPortableToolWindow
		{
			readonly HardwareRegistersToolControl _Control = new HardwareRegistersToolControl();
			readonly object _Lock = new object();
			Dictionary<string, string> _LastValues = new Dictionary<string, string>();
			GdbCompletionHost _Session;
			int _StoppedThread = -1;

			/// <summary>
			/// The window's model; the services and the IDE are the package's. The session comes
			/// later, through AttachSession, when an embedded session starts.
			/// </summary>
			public ControllerImpl(ServiceContainer services, IGenericIDEWithGUI ide)
			{
				_Control.Show("No embedded debug session is running.", null);
			}

			public string Name => "Hardware Registers";

			public object Control => _Control;

			/// <summary>
			/// The caption never changes.
			/// </summary>
			public event EventHandler TitleChanged { add { } remove { } }

			public void OnFocusStateChanged(FocusState newState)
			{
			}

			/// <summary>
			/// Follows the embedded session that started: the registers are read at each stop.
			/// </summary>
			public void AttachSession(GdbCompletionHost session)
			{
				lock (_Lock)
				{
					if (_Session?.Session != null)
					{
						_Session.Session.StopReceived -= OnStopReceived;
						_Session.Session.SessionEnded -= OnSessionEnded;
					}
					_Session = session;
					_StoppedThread = -1;
					_LastValues = new Dictionary<string, string>();
					if (session?.Session != null)
					{
						session.Session.StopReceived += OnStopReceived;
						session.Session.SessionEnded += OnSessionEnded;
					}
				}

				if (session?.Session == null)
					_Control.Show("No embedded debug session is running.", null);
				else if (session.Session.IsRunning)
					_Control.Show("The target is running; the registers are read when it stops.", null);
				else
					ThreadPool.QueueUserWorkItem(_ => ReadRegisters(false));
			}

			/// <summary>
			/// Reads all registers again (the debug session handler asks for it when the target's
			/// memory or registers may have changed without a stop).
			/// </summary>
			public void ResetCacheAndUpdateView()
			{
				ThreadPool.QueueUserWorkItem(_ => ReadRegisters(true));
			}

			/// <summary>
			/// GDB cannot answer on the thread that reports the stop, so the registers are read on
			/// another.
			/// </summary>
			void OnStopReceived(ResponseSession session, ItemEventArgs args)
			{
				if (args.Reason == GDBController.KnownStopReason.Exited)
					return;
				lock (_Lock)
					_StoppedThread = args.ThreadId;
				ThreadPool.QueueUserWorkItem(_ => ReadRegisters(false));
			}

			void OnSessionEnded(ResponseSession session)
			{
				AttachSession(null);
				_Control.Show("The debug session has ended.", null);
			}

			void ReadRegisters(bool resetCache)
			{
				GdbSession2 gdb;
				int thread;
				lock (_Lock)
				{
					gdb = _Session?.Session;
					thread = _StoppedThread;
					if (resetCache)
						_LastValues = new Dictionary<string, string>();
				}
				if (gdb == null || gdb.IsRunning)
					return;

				try
				{
					if (thread < 0)
						thread = ((GdbDebugger)gdb).GetThreadIds()?.DefaultIfEmpty(1).First() ?? 1;
					var values = gdb.GetRegisterValuesForThread(thread, 0, 16);
					if (values == null)
					{
						_Control.Show("GDB did not list the registers of the target.", null);
						return;
					}

					string[] rows;
					lock (_Lock)
					{
						var last = _LastValues;
						rows = values.Select(v => v.Key + " = " + v.Value + (last.TryGetValue(v.Key, out var old) && old != v.Value ? "  (changed)" : "")).ToArray();
						_LastValues = values.GroupBy(v => v.Key).ToDictionary(g => g.Key, g => g.Last().Value);
					}
					_Control.Show("The target is stopped (thread " + thread + ").", rows);
				}
				catch (Exception ex)
				{
					_Control.Show("Failed to read the registers: " + ex.Message, null);
				}
			}
		}
	}
}
