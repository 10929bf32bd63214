/*
 * Shows a timeout panel for a GDB command. It polls its GDBTimeoutContext on a timer and turns
 * either the context's state or a button click into a GDBTimeoutDecision. Every decision goes
 * through ProcessDecision, which writes the value into Context.Decision and then raises
 * DecisionMade. As a result, a DecisionMade handler can read the chosen decision from the context.
 */
using Dravidor;
using Dravidor.GUI.Portable.Abstractions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using VisualGDB.Common_GUI;
using Dravidor.GUI.WPF;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.GUI.Portable.Debugging
{
	public partial class GDBTimeoutControl : UserControl
	{
		public static readonly StyledProperty<GDBTimeoutContext> ContextProperty = PortablePropertyFactory<GDBTimeoutContext>.Register<GDBTimeoutControl>(nameof(Context));
		public GDBTimeoutContext Context { get => ContextProperty.GetValue(this); set => ContextProperty.SetValue(this, value); }
		public event EventHandler DecisionMade;
		VisibilityBasedTimer _Timer;

		public GDBTimeoutControl()
		{
			InitializeComponent();
			// The timer is created with this control and an interval argument of 200, and it calls
			// _Timer_Tick as its callback.
			_Timer = VisibilityBasedTimer.Set(this, 200, _Timer_Tick);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
		}

		void _Timer_Tick()
		{
			var ctx = Context;
			ctx?.UpdateState();
			// WaitOne(0) tests the event without blocking the tick. Once the command has
			// completed, None is reported and the ShouldTerminateNow check is skipped.
			if(ctx?.CompletedEvent?.WaitOne(0) == true)
			{
				ProcessDecision(GDBController.GDBTimeoutDecision.None);
				return;
			}
			var decision = ctx?.ShouldTerminateNow?.Invoke();
			// A null context or delegate gives null here, and None is ignored, so DecisionMade is
			// raised only for a real decision.
			if(decision != null && decision != GDBController.GDBTimeoutDecision.None)
				ProcessDecision(decision.Value);
		}

		private void AbortCommand_Click(object sender, RoutedEventArgs e)
		{
			ProcessDecision(GDBController.GDBTimeoutDecision.AbortCommand);
		}

		private void StopDebugging_Click(object sender, RoutedEventArgs e)
		{
			ProcessDecision(GDBController.GDBTimeoutDecision.StopSession);
		}

		private void PingGDB_Click(object sender, RoutedEventArgs e)
		{
			Context?.Ping(null);
		}

		private void ProcessDecision(GDBController.GDBTimeoutDecision decision)
		{
			if (Context != null)
				Context.Decision = decision;
			// The decision is stored before the event fires, so handlers already see it on the
			// context.
			DecisionMade?.Invoke(this, EventArgs.Empty);
		}

		private void Help_Click(object sender, RoutedEventArgs e)
		{
			var cmd = Context?.CommandName ?? "";
			if (Context?.Type == GDBTimeoutType.BreakIn)
			{
				HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.BreakIn);
			}
			else
				System.Diagnostics.Process.Start("http://support.example/KB/?ProblemID=frozen&command=" + KeyValueSplitter.GetPrefix(cmd, ' ', cmd));
		}

		private void Yes_Click(object sender, RoutedEventArgs e)
		{
			Context?.Ping("y");
		}

		private void No_Click(object sender, RoutedEventArgs e)
		{
			Context?.Ping("n");
		}
	}
}
