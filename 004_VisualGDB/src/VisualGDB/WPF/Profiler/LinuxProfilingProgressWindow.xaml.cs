using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VisualGDB.WPF.Profiler
{
	/// <summary>
	/// Shows a profiling run without the debugger (CallgrindProfiler.ShowProgress): the output of
	/// the program that valgrind runs and valgrind's log as they arrive, until valgrind exits or the
	/// user stops it; the report is converted once valgrind has ended.
	/// </summary>
	internal partial class LinuxProfilingProgressWindow : Window
	{
		readonly CallgrindProfiler _Profiler;
		readonly DispatcherTimer _Timer;

		/// <summary>
		/// The console of valgrind and the program it runs.
		/// </summary>
		public readonly RemoteConsoleProgram ValgrindInstanceCallabcks = new RemoteConsoleProgram { Title = "Program output" };

		/// <summary>
		/// The reader of valgrind's log.
		/// </summary>
		public readonly RemoteConsoleProgram ValgrindLogReaderCallbacks = new RemoteConsoleProgram { Title = "Valgrind log" };

		public LinuxProfilingProgressWindow(CallgrindProfiler profiler)
		{
			_Profiler = profiler;
			InitializeComponent();
			ValgrindInstanceCallabcks.OutputReceived += (text, stream) => Append(ProgramOutput, text);
			ValgrindLogReaderCallbacks.OutputReceived += (text, stream) => Append(ValgrindLog, text);
			_Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
			_Timer.Tick += (s, e) => UpdateStatus();
			_Timer.Start();
		}

		void Append(TextBox box, string text)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				box.AppendText(text);
				box.ScrollToEnd();
			}));
		}

		void UpdateStatus()
		{
			if (ValgrindInstanceCallabcks.IsRunning)
				return;
			_Timer.Stop();
			StopButton.IsEnabled = false;
			StatusText.Text = "Valgrind has exited" + (ValgrindInstanceCallabcks.ExitCode.HasValue ? " with code " + ValgrindInstanceCallabcks.ExitCode : "") + ".";
		}

		void Stop_Click(object sender, RoutedEventArgs e)
		{
			_Profiler.KillValgrindProcess();
		}

		void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		void Window_Closing(object sender, CancelEventArgs e)
		{
			_Timer.Stop();
			if (ValgrindInstanceCallabcks.IsRunning)
				_Profiler.KillValgrindProcess();
		}
	}
}
