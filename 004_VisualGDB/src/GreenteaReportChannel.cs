using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VisualGDB.TestEngine;
using static VisualGDB.TestEngine.TestReportingProtocolReader;

/// <summary>
/// The report of an ESP-IDF test application: the program output that TestSession passes on
/// (WriteMessage) carries greentea key-value lines, which become the packets of the report.
/// {{__testcase_start;name}} starts a test, {{__testcase_finish;name;passed;failed}} ends it (a
/// failed count above 0 fails it), and {{end;result}} or {{__exit;code}} ends the report. Other
/// lines are the messages of the running test. Tests that the filter does not accept are left
/// out of the report with their output, and so are tests that the runner does not know.
/// </summary>
class GreenteaReportChannel : ReportStreamBase, SnapshotData
{
	static readonly Regex KeyValueRegex = new Regex(@"\{\{([^;{}]+)(?:;([^{}]*))?\}\}");

	readonly ResponseSession _Session;
	readonly CallFrame[] _Tests;
	readonly TestContainer.FrameFilter _Filter;
	readonly StringBuilder _PendingText = new StringBuilder();
	readonly object _Lock = new object();
	string _RunningTest;
	bool _SkippingTest;
	bool _Finished;

	/// <summary>
	/// Raised when the program stops with a signal or an exception while a test runs: the test
	/// has failed there. The stop is shown only when a handler sets StopProgram; otherwise the
	/// report ends, since the program cannot go on.
	/// </summary>
	public event EventHandler<ItemEventArgs2> u;

	public GreenteaReportChannel(GdbSession2 session, DebugLaunchContext context, ESPIDFTestSelection selection, ESPIDFTestReportingChannel channel, IEnumerable<CallFrame> tests, TestContainer.FrameFilter filter)
	{
		_Session = session;
		_Tests = tests.ToArray();
		_Filter = filter;
		_Session.StopPreparing += OnStopPreparing;
	}

	void SnapshotData.WriteMessage(TestMessageSeverity severity, string message)
	{
		var lines = new List<string>();
		lock (_Lock)
		{
			_PendingText.Append(message);
			string text = _PendingText.ToString();
			int end = text.LastIndexOf('\n');
			lines.AddRange(text.Substring(0, end + 1).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
			string rest = text.Substring(end + 1);
			_PendingText.Clear();
			// A part line that holds no key-value pair is passed on at once; one that may be the
			// start of a pair waits for the rest of its line.
			if (rest.Contains("{{"))
				_PendingText.Append(rest);
			else if (rest.Length > 0)
				lines.Add(rest);

			foreach (var line in lines)
				ProcessLine(severity, line.TrimEnd('\r'));
		}
	}

	void ProcessLine(TestMessageSeverity severity, string line)
	{
		var matches = KeyValueRegex.Matches(line);
		if (matches.Count == 0)
		{
			if (!_SkippingTest && line.Length > 0)
				WriteMessageLine(severity, line);
			return;
		}

		foreach (Match match in matches)
		{
			string key = match.Groups[1].Value.Trim();
			string[] values = match.Groups[2].Success ? match.Groups[2].Value.Split(';') : new string[0];
			switch (key)
			{
				case "__testcase_start":
					StartTest(values.FirstOrDefault());
					break;
				case "__testcase_finish":
					int failed = 0;
					if (values.Length > 2)
						int.TryParse(values[2], out failed);
					FinishTest(failed > 0 ? string.Format("{0} failed with {1} failure(s)", values[0], failed) : null);
					break;
				case "end":
				case "__exit":
					FinishTest(_RunningTest == null ? null : _RunningTest + " did not finish");
					_Finished = true;
					CompleteReport(ReportStage.StreamClosed, null);
					break;
			}
		}
	}

	void WriteMessageLine(TestMessageSeverity severity, string line)
	{
		AppendBytes(new TestMessagePacket(severity, line + "\n").Synthesize());
	}

	void StartTest(string name)
	{
		FinishTest(_RunningTest == null ? null : _RunningTest + " did not finish");
		if (string.IsNullOrEmpty(name))
			return;

		var test = _Tests.FirstOrDefault(t => t.TestID == name || t.Name == name);
		_RunningTest = name;
		// A test that the runner does not know is left out, as TestSession does with an
		// unrecognized entry of the test array.
		if (test.TestID == null)
			WriteMessageLine(TestMessageSeverity.tmsWarning, "Skipping unrecognized test " + name);
		_SkippingTest = test.TestID == null || (_Filter != null && !_Filter(test));
		if (_SkippingTest)
			return;
		AppendBytes(new TestStartingPacket { TestID = test.NumericID, ReferenceAddress = test.ReferenceAddress, TestName = test.TestID }.Synthesize());
	}

	/// <summary>
	/// Ends the running test, as failed when failure is given.
	/// </summary>
	void FinishTest(string failure)
	{
		if (_RunningTest == null)
			return;
		if (!_SkippingTest)
		{
			if (failure != null)
				AppendBytes(new TestFailedPacket(new TestFailedPacket.TestObject[] { new TestFailedPacket.TestObject.ErrorSummary(failure) }).Synthesize());
			AppendBytes(new TestEndedPacket().Synthesize());
		}
		_RunningTest = null;
		_SkippingTest = false;
	}

	void OnStopPreparing(ResponseSession session, StopContext stop)
	{
		if (stop.Reason == GDBController.KnownStopReason.Breakpoint || stop.Reason == GDBController.KnownStopReason.Exited)
			return;

		lock (_Lock)
		{
			if (_Finished || _RunningTest == null || _SkippingTest)
				return;
			FinishTest(_RunningTest + " stopped: " + (stop.Description ?? stop.Reason.ToString()));
		}

		var args = new ItemEventArgs2 { Hold = stop.Session.CreateHold(false) };
		using (args.Hold)
			u?.Invoke(this, args);

		if (!args.StopProgram)
		{
			_Finished = true;
			CompleteReport(ReportStage.StreamClosed, null);
		}
	}

	protected override void OnReportReceived(ReportStage stage, GdbSession2 session)
	{
		// The report is filled from the program output as it comes, so there is nothing to wait
		// for at a hook or at the end.
	}

	public override void Dispose()
	{
		_Session.StopPreparing -= OnStopPreparing;
		base.Dispose();
	}
}
