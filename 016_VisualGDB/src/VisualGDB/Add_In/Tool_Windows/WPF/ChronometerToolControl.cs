using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.WPF;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The Chronometer window of an embedded debug session: the clock cycles that the target ran,
	/// as its chronometer (the session's cycle counter, read at each stop) stands, and how many
	/// of them went by since the reading before, in the target's own time unit where it has one.
	/// Reset starts the total from the current reading.
	/// </summary>
	public class ChronometerToolControl : UserControl, IToolWindowBase
	{
		const int RefreshPeriod = 500;

		readonly TextBlock _Total = new TextBlock { Margin = new Thickness(4) };
		readonly TextBlock _LastRun = new TextBlock { Margin = new Thickness(4) };
		DebugSettings2 _Chronometer;
		ulong _ResetTicks;
		ulong? _LastTicks;
		ulong? _LastRunTicks;

		public ChronometerToolControl()
		{
			var reset = new Button { Content = "Reset", Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
			reset.Click += (s, e) => Reset();

			var panel = new StackPanel();
			panel.Children.Add(_Total);
			panel.Children.Add(_LastRun);
			panel.Children.Add(reset);
			Content = panel;

			LifetimeBasedTimer.Set(this, RefreshPeriod, ShowReading);
			ShowReading();
		}

		/// <summary>
		/// Shows the chronometer of the session that started (AddIn's chronometer activation, when
		/// the session's embedded subsystem has one).
		/// </summary>
		internal void AttachTimestampManager(GdbCompletionHost session, DebugSettings2 chronometer)
		{
			_Chronometer = chronometer;
			_LastTicks = null;
			_LastRunTicks = null;
			Reset();
		}

		void Reset()
		{
			_ResetTicks = _Chronometer?.CurrentTicks ?? 0;
			ShowReading();
		}

		void ShowReading()
		{
			var chronometer = _Chronometer;
			if (chronometer == null)
			{
				_Total.Text = "No debug session with a cycle counter is running.";
				_LastRun.Text = "";
				return;
			}

			ulong ticks = chronometer.CurrentTicks;
			if (_LastTicks.HasValue && ticks != _LastTicks.Value)
				_LastRunTicks = unchecked(ticks - _LastTicks.Value);
			_LastTicks = ticks;

			_Total.Text = "Since reset: " + Format(chronometer, unchecked(ticks - _ResetTicks));
			_LastRun.Text = "Since the previous stop: " + (_LastRunTicks.HasValue ? Format(chronometer, _LastRunTicks.Value) : "-");
		}

		static string Format(DebugSettings2 chronometer, ulong ticks)
		{
			string text = ticks + " cycles";
			if (chronometer._CustomTicksFormatter != null)
				text += " (" + chronometer._CustomTicksFormatter.FormatValue((long)ticks) + ")";
			return text;
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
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
