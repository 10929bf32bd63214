using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VisualGDB.Backend.Embedded.IntegrationTests;

namespace VisualGDB.WPF.IntegrationTests
{
	/// <summary>
	/// The Integration Tests window of an embedded debug session that replays integration tests:
	/// the test that runs now, the steps of that test with their status, and the tests that failed
	/// with the reason. AddIn hands it the session's test run when the session starts.
	/// </summary>
	public class IntegrationTestStatusToolControl : UserControl, IToolWindowBase
	{
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
		readonly ListBox _Steps = new ListBox();
		readonly ListBox _Failures = new ListBox { MaxHeight = 150 };
		EmbeddedTestRunner _Run;
		readonly List<string> _FailureLines = new List<string>();

		public IntegrationTestStatusToolControl()
		{
			DockPanel.SetDock(_Status, Dock.Top);
			DockPanel.SetDock(_Failures, Dock.Bottom);
			var panel = new DockPanel();
			panel.Children.Add(_Status);
			panel.Children.Add(_Failures);
			panel.Children.Add(_Steps);
			Content = panel;
			ShowRun();
		}

		/// <summary>
		/// Follows the integration tests that the session replays (its EmbeddedTestRunner).
		/// </summary>
		internal void OnSessionStarted(EmbeddedTestRunner testRun)
		{
			if (_Run != null)
			{
				_Run.CurrentTestChanged -= OnCurrentTestChanged;
				_Run.TestFailed -= OnTestFailed;
			}
			_Run = testRun;
			_FailureLines.Clear();
			if (testRun != null)
			{
				testRun.CurrentTestChanged += OnCurrentTestChanged;
				testRun.TestFailed += OnTestFailed;
			}
			ShowRun();
		}

		/// <summary>
		/// A debug session of a project with a test framework that replays no tests: the window
		/// shows the framework, and that steps of an integration test can be recorded in it.
		/// </summary>
		internal void OnSessionStarted(TestFrameworkSettings framework, DebugSettings2 timestamps)
		{
			OnSessionStarted(null);
			Dispatcher.BeginInvoke(new Action(() => _Status.Text = "Debugging a project with the " + (framework?.Definition?.Name ?? framework?.Definition?.ID) + " test framework: no integration tests are being replayed."));
		}

		void OnCurrentTestChanged()
		{
			Dispatcher.BeginInvoke(new Action(ShowRun));
		}

		void OnTestFailed(VisualGDBTestSet.Test test, Exception error)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_FailureLines.Add(test?.Name + ": " + error?.Message);
				ShowRun();
			}));
		}

		void ShowRun()
		{
			_Steps.Items.Clear();
			_Failures.Items.Clear();
			foreach (var line in _FailureLines)
				_Failures.Items.Add(line);

			var test = _Run?.CurrentTest;
			if (_Run == null)
				_Status.Text = "No integration tests are being replayed.";
			else if (test == null)
				_Status.Text = "Waiting for the first test to start.";
			else
				_Status.Text = "Running " + test.Name + (_FailureLines.Count > 0 ? " (" + _FailureLines.Count + " failed)" : "");

			if (test is EmbeddedIntegrationTest integrationTest && integrationTest.Steps != null)
				foreach (var step in integrationTest.Steps)
					_Steps.Items.Add(step.Status + "  " + step.GetType().Name);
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
