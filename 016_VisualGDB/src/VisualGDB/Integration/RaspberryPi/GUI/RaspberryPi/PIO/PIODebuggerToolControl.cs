using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GalleRio.GUI;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Integration.RaspberryPi.PIO;

namespace VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO
{
	/// <summary>
	/// The PIO Debugger window of a Pico SDK debug session (AddIn hands it the session when one
	/// starts): for each PIO block of the RP2040, which of its state machines are enabled and where
	/// each of them stands (its program counter and the instruction it runs), read from the target
	/// each time the CPU stops. While the CPU runs, the last reading stays. Where the session has a
	/// live memory engine, each block is followed by its PioDebugger (state, state machines, watches);
	/// else the registers are read here through GDB.
	/// </summary>
	public class PIODebuggerToolControl : UserControl, IKeyboardPreviewControl
	{
		// The PIO blocks' base addresses (PioDebugger.Pio0Base/Pio1Base) and the registers read
		// here: CTRL's bits 3:0 enable the state machines; DBG_CFGINFO's bits 11:8 count them;
		// each state machine's SMx_ADDR (its program counter) and SMx_INSTR follow at SmStride.
		const uint Pio0Base = 0x50200000, Pio1Base = 0x50300000;
		const int CtrlOffset = 0x00, CfgInfoOffset = 0x44, SmAddrOffset = 0xd4, SmInstrOffset = 0xd8, SmStride = 0x18;

		readonly TextBlock _State = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
		readonly ListBox _Blocks = new ListBox { Margin = new Thickness(4) };
		GdbCompletionHost _Session;
		PioDebugger[] _Debuggers;
		PioSignalOverrideSet _Overrides;
		readonly CheckBox _PauseWithCPU = new CheckBox { Content = "Halt the state machines with the CPU", Margin = new Thickness(4), IsEnabled = false };
		readonly CheckBox _ShowLines = new CheckBox { Content = "Show the state machines' lines in the .pio files", Margin = new Thickness(4), IsEnabled = false };
		readonly Button _Step = new Button { Content = "Step", Margin = new Thickness(4), Padding = new Thickness(8, 0, 8, 0), IsEnabled = false };
		// While the CPU runs, the debuggers poll the state machines' enable mask (ProcessPeriodicEvents).
		readonly DispatcherTimer _Poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

		public PIODebuggerToolControl()
		{
			var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
			toolbar.Children.Add(_PauseWithCPU);
			toolbar.Children.Add(_ShowLines);
			toolbar.Children.Add(_Step);
			DockPanel.SetDock(toolbar, Dock.Top);
			DockPanel.SetDock(_State, Dock.Top);
			var panel = new DockPanel();
			panel.Children.Add(toolbar);
			panel.Children.Add(_State);
			panel.Children.Add(_Blocks);
			Content = panel;
			_State.Text = "No Raspberry Pi Pico debug session is running.";
			_PauseWithCPU.Click += (s, e) => RunOnDebuggers(d => d.PauseWithCPU = _PauseWithCPU.IsChecked == true);
			_ShowLines.Click += (s, e) => RunOnDebuggers(d => d.HighlightCodeLocations = _ShowLines.IsChecked == true);
			_Step.Click += (s, e) => RunOnDebuggers(d =>
			{
				if (d.State.CanStep)
					d.Step(1);
			});
			_Poll.Tick += (s, e) => RunOnDebuggers(d => d.ProcessPeriodicEvents());
		}

		void RunOnDebuggers(Action<PioDebugger> action)
		{
			try
			{
				foreach (var debugger in _Debuggers ?? new PioDebugger[0])
					action(debugger);
			}
			catch (Exception ex)
			{
				ShowState("PIO debugger: " + ex.Message, null);
			}
		}

		/// <summary>
		/// Follows the session that started (AddIn, for a Pico SDK project): the PIO blocks are read
		/// at once if the CPU is stopped and again at every stop.
		/// </summary>
		public void AttachDebugSession(GdbCompletionHost session)
		{
			Detach();
			_Session = session;
			if (session?.Session == null)
			{
				ShowState("No Raspberry Pi Pico debug session is running.", null);
				return;
			}

			session.Session.StopReceived += OnStopReceived;
			session.Session.SessionEnded += OnSessionEnded;
			try
			{
				_Overrides = new PioSignalOverrideSet((session.Context?.Preferences?.Debug as EmbeddedDebugSubsystemPreferences)?.PIO);
				var registers = new PioRegisterDatabase();
				_Debuggers = new[]
				{
					new PioDebugger(session, "PIO0", PioDebugger.Pio0Base, registers, _Overrides),
					new PioDebugger(session, "PIO1", PioDebugger.Pio1Base, registers, _Overrides),
				};
				var programs = PioProgramMap.LoadFromDirectory(session.Context?.ProjectDirectory);
				foreach (var debugger in _Debuggers)
				{
					foreach (var sm in debugger.StateMachines)
						sm.Programs = programs;
					debugger.PropertyChanged += (s, e) => ShowDebuggers();
				}
				ShowDebuggers();
				_Poll.Start();
				return;
			}
			catch (Exception ex)
			{
				_Debuggers = null;
				Diagnostics2.Log.Error(ex, "PIO debugger");
			}
			if (session.Session.IsRunning)
				ShowState("The CPU is running; the PIO blocks are read when it stops.", null);
			else
				ThreadPool.QueueUserWorkItem(_ => ReadBlocks());
		}

		void Detach()
		{
			var old = _Session;
			_Session = null;
			if (_Debuggers != null)
			{
				Dispatcher.BeginInvoke(new Action(() =>
				{
					_Poll.Stop();
					_PauseWithCPU.IsEnabled = _ShowLines.IsEnabled = _Step.IsEnabled = false;
				}));
				SavePreferences(old);
				foreach (var debugger in _Debuggers)
					debugger.Dispose();
				_Debuggers = null;
			}
			if (old?.Session != null)
			{
				old.Session.StopReceived -= OnStopReceived;
				old.Session.SessionEnded -= OnSessionEnded;
			}
		}

		/// <summary>
		/// GDB cannot answer on the thread that reports the stop, so the registers are read on
		/// another.
		/// </summary>
		void OnStopReceived(ResponseSession session, ItemEventArgs args)
		{
			if (_Debuggers == null)
				ThreadPool.QueueUserWorkItem(_ => ReadBlocks());
		}

		/// <summary>
		/// The PIO debuggers' settings and the signal overrides go to the project's preferences.
		/// </summary>
		void SavePreferences(GdbCompletionHost session)
		{
			var store = session?.Context?.Preferences;
			if (store == null || _Overrides == null)
				return;
			if (store.GetValue(true) is EmbeddedDebugSubsystemPreferences preferences)
			{
				preferences.PIO = _Overrides.Save();
				store.Save();
			}
		}

		/// <summary>
		/// Each block's status line, then its state machines (what each does and where it stood in the
		/// cycle in view) and its register watches.
		/// </summary>
		void ShowDebuggers()
		{
			var debuggers = _Debuggers;
			if (debuggers == null)
				return;
			var lines = new List<string>();
			foreach (var debugger in debuggers)
			{
				var status = debugger.State.StatusLine;
				lines.Add(debugger.PioName + ": " + status.Label1 + status.Label2 + status.Label3);
				foreach (var sm in debugger.StateMachines)
					lines.Add(string.Format("    SM{0}: {1}, {2}", sm.SMID, sm.Activity, sm.ExecutionController));
				foreach (var watch in debugger.Watches.AllItemsRecursively)
					if (!watch.IsFilteredOut && !(watch.Parent == null && debugger.StateMachines.Any(sm => sm.WatchItem == watch)))
						lines.Add("    " + watch);
			}
			ShowState(debuggers[0].State.CPURunning ? "The CPU is running." : "The CPU is stopped.", lines.ToArray());
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_PauseWithCPU.IsEnabled = _ShowLines.IsEnabled = true;
				_ShowLines.IsChecked = debuggers[0].HighlightCodeLocations;
				_PauseWithCPU.IsChecked = debuggers[0].PauseWithCPU;
				_Step.IsEnabled = debuggers.Any(d => d.State.CanStep);
			}));
		}

		void OnSessionEnded(ResponseSession session)
		{
			Detach();
			ShowState("The debug session has ended.", null);
		}

		void ReadBlocks()
		{
			var gdb = _Session?.Session;
			if (gdb == null)
				return;

			var lines = new List<string>();
			try
			{
				lines.AddRange(DescribeBlock(gdb, "PIO0", Pio0Base));
				lines.AddRange(DescribeBlock(gdb, "PIO1", Pio1Base));
				ShowState("The CPU is stopped.", lines.ToArray());
			}
			catch (Exception ex)
			{
				ShowState("Failed to read the PIO registers: " + ex.Message, lines.ToArray());
			}
		}

		static IEnumerable<string> DescribeBlock(GdbSession2 gdb, string name, uint baseAddress)
		{
			uint mask = ReadRegister(gdb, baseAddress + CtrlOffset) & 0xF;
			int stateMachines = (int)((ReadRegister(gdb, baseAddress + CfgInfoOffset) >> 8) & 0xF);
			var status = new PIOState(false, mask, false, false, false).StatusLine;
			yield return name + ": " + status.Label1 + status.Label2 + status.Label3;

			for (int i = 0; i < stateMachines; i++)
			{
				if ((mask & (1u << i)) == 0)
					continue;
				uint smBase = baseAddress + (uint)(i * SmStride);
				uint pc = ReadRegister(gdb, smBase + SmAddrOffset);
				uint instruction = ReadRegister(gdb, smBase + SmInstrOffset);
				yield return string.Format("    SM{0}: PC = {1}, instruction = 0x{2:x4}", i, pc, instruction);
			}
		}

		static uint ReadRegister(GdbSession2 gdb, uint address)
		{
			var data = gdb.ReadMemory(address, 4, out uint _);
			if (data == null || data.Length < 4)
				throw new Exception(string.Format("cannot read 0x{0:x8}", address));
			return BitConverter.ToUInt32(data, 0);
		}

		void ShowState(string state, string[] blocks)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_State.Text = state;
				if (blocks != null)
					_Blocks.ItemsSource = blocks;
			}));
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		public void OnToolWindowActivating()
		{
		}

		/// <summary>
		/// The window is disabled when a session that is no Pico SDK session starts: the last one is
		/// let go.
		/// </summary>
		public void OnWindowDisablingFromArbitraryThread()
		{
			Detach();
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}
	}
}
