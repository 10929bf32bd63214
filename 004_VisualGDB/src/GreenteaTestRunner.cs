using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.TestEngine;
using static VisualGDB.TestEngine.TestReportingProtocolReader;

/// <summary>
/// The report of an mbed greentea test binary, read from the board's serial port: the host sends
/// {{__sync;id}} until the binary echoes it (the binary waits for it before it runs its tests),
/// then the binary's key-value lines become the packets of the report as with the ESP-IDF test
/// output (GreenteaReportChannel: test start and finish, end of the report, a stop of the program
/// in a running test fails the test). {{__timeout;seconds}} gives the time the run may take
/// (OnProcessStarted). A binary that does not answer the sync in time has its board reset once
/// with the debug session's reset command, and the sync goes on.
/// </summary>
class GreenteaTestRunner : GreenteaReportChannel
{
	static readonly Regex KeyValueRegex = new Regex(@"\{\{([^;{}]+)(?:;([^{}]*))?\}\}");

	const int DefaultSyncTimeout = 10;

	readonly Stream _Connection;
	readonly GdbSession2 _Session;
	readonly string _ResetCommand;
	readonly int _SyncTimeout;
	readonly string _SyncID = Guid.NewGuid().ToString();
	DateTime _Started;
	bool _Reading;
	readonly StringBuilder _Line = new StringBuilder();
	volatile bool _Synced;
	volatile bool _Stopped;
	volatile Exception _ReadError;
	bool _ResetDone;

	/// <summary>
	/// Raised with the seconds that the binary gives its run ({{__timeout;seconds}}).
	/// </summary>
	public event Action<int> OnProcessStarted;

	/// <summary>
	/// Raised when the program stops while a test runs: the test has failed there (see
	/// GreenteaReportChannel).
	/// </summary>
	public event EventHandler<ItemEventArgs2> TestProgress
	{
		add { u += value; }
		remove { u -= value; }
	}

	public GreenteaTestRunner(Stream connection, GdbSession2 session, DebugLaunchContext context, DebuggableTestSet testSet, GreenteaTestSelection selection, GreenteaTestReportingChannel channel, MbedUnitTestSettings settings, string resetCommand)
		: base(session, context, null, null, testSet.AllTestCases, null)
	{
		_Connection = connection;
		_Session = session;
		_ResetCommand = resetCommand;
		_SyncTimeout = settings?.SyncTimeout > 0 ? settings.SyncTimeout : DefaultSyncTimeout;
	}

	void SendSync()
	{
		byte[] data = Encoding.ASCII.GetBytes("{{__sync;" + _SyncID + "}}\n");
		_Connection.Write(data, 0, data.Length);
		_Connection.Flush();
	}

	void ReadLoop()
	{
		var buffer = new byte[4096];
		try
		{
			while (!_Stopped)
			{
				int done = _Connection.Read(buffer, 0, buffer.Length);
				if (done <= 0)
					break;
				string text = Encoding.ASCII.GetString(buffer, 0, done);
				ReceiveText(text);
			}
		}
		catch (Exception ex)
		{
			if (!_Stopped)
				_ReadError = ex;
		}
	}

	/// <summary>
	/// Text as it came from the port: the whole lines are looked at for the sync answer and the
	/// timeout, and all of it goes to the report.
	/// </summary>
	void ReceiveText(string text)
	{
		foreach (char ch in text)
		{
			if (ch != '\n')
			{
				_Line.Append(ch);
				continue;
			}
			OnLine(_Line.ToString());
			_Line.Clear();
		}
		((SnapshotData)this).WriteMessage(TestMessageSeverity.Normal, text);
	}

	void OnLine(string line)
	{
		foreach (Match match in KeyValueRegex.Matches(line))
		{
			string key = match.Groups[1].Value.Trim();
			string value = match.Groups[2].Value.Trim();
			if (key == "__sync" && value == _SyncID)
				_Synced = true;
			else if (key == "__timeout" && int.TryParse(value, out int seconds))
				OnProcessStarted?.Invoke(seconds);
		}
	}

	/// <summary>
	/// Called every second while the run lasts (the test session's watchdog, through
	/// ProjectTestRunnerFactory.Reset): the first call starts reading the port (the handlers of the
	/// runner's events are attached by then); a failure to read the port ends the run with its
	/// error; until the binary answers, the sync is sent, and once the sync timeout has passed the
	/// board is first reset (once).
	/// </summary>
	public void CancelTestExecution()
	{
		if (!_Reading)
		{
			_Reading = true;
			_Started = DateTime.Now;
			new Thread(ReadLoop) { IsBackground = true, Name = "Greentea test output" }.Start();
		}
		if (_ReadError != null)
			throw new Exception("Failed to read the test output from the serial port: " + _ReadError.Message, _ReadError);
		if (_Synced)
			return;
		if (!_ResetDone && _ResetCommand != null && (DateTime.Now - _Started).TotalSeconds >= _SyncTimeout)
		{
			_ResetDone = true;
			_Session.ExecuteCommandFormat("{0}", _ResetCommand);
		}
		SendSync();
	}

	public override void Dispose()
	{
		_Stopped = true;
		_Connection.Dispose();
		base.Dispose();
	}
}
