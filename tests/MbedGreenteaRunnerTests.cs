/*
 * Runs the test runner against an in-memory stream that plays the board's side of the serial port.
 * The stream answers the first sync line it receives with a boot line, the same sync, a timeout
 * and a canned test run. The packets the reporting reader pulls from the runner are then checked
 * in order. A second test checks that the runner factory returns null for a non-greentea test
 * selection. With greentea, it points the ELF path at the first suite's binary and fails when no
 * COM port is set.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB;
using VisualGDB.TestEngine;
using Xunit;

/// <summary>
/// The mbed greentea runner on the board's serial port: it syncs with the test binary, takes the
/// run's timeout from it and makes the report of the binary's key-value lines.
/// </summary>
public class MbedGreenteaRunnerTests
{
	/// <summary>
	/// The board's end of the serial port: it answers the host's sync with the echo and the output
	/// of a test run.
	/// </summary>
	class Board : Stream
	{
		/// <summary>
		/// Chunks queued for the host to read. Only a sync answer adds to it, and Dispose completes
		/// it.
		/// </summary>
		readonly BlockingCollection<byte[]> _Output = new BlockingCollection<byte[]>();
		readonly string _Run;
		/// <summary>
		/// Everything the host wrote, so the test can check that exactly one sync line was sent.
		/// </summary>
		public readonly StringBuilder Received = new StringBuilder();
		/// <summary>
		/// What is left of the chunk being read, carried across Read calls that ask for fewer bytes
		/// than the chunk holds.
		/// </summary>
		byte[] _Pending = new byte[0];
		/// <summary>
		/// Makes sure only the first sync is answered. A later sync would otherwise queue the whole
		/// run a second time.
		/// </summary>
		bool _Answered;

		public Board(string run) { _Run = run; }

		public override void Write(byte[] buffer, int offset, int count)
		{
			string text = Encoding.ASCII.GetString(buffer, offset, count);
			lock (Received)
				Received.Append(text);
			var sync = Regex.Match(text, @"\{\{__sync;([^}]*)\}\}");
			if (sync.Success && !_Answered)
			{
				_Answered = true;
				// The sync id is echoed back unchanged, and the "{{__timeout;20}}" line is where
				// the runner's 20 seconds come from.
				_Output.Add(Encoding.ASCII.GetBytes("mbed boot\r\n{{__sync;" + sync.Groups[1].Value + "}}\r\n{{__timeout;20}}\r\n" + _Run));
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Blocks until a chunk is queued. Once adding is completed and the queue is empty,
			// TryTake fails and Read returns 0, the end of the stream.
			if (_Pending.Length == 0 && !_Output.TryTake(out _Pending, Timeout.Infinite))
				return 0;
			// With a 10-byte chunk and count 4, 4 bytes are copied and 6 stay pending for the next
			// Read.
			int done = Math.Min(count, _Pending.Length);
			Array.Copy(_Pending, 0, buffer, offset, done);
			_Pending = _Pending.Skip(done).ToArray();
			return done;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		/// <summary>
		/// Completing the queue releases a Read that is blocked waiting, so the runner's reader
		/// sees the end of the stream when the board is disposed.
		/// </summary>
		protected override void Dispose(bool disposing) => _Output.CompleteAdding();
	}

	[Fact]
	public void TheRunnerSyncsWithTheBinaryTakesItsTimeoutAndReportsItsTests()
	{
		var tests = new DebuggableTestSet
		{
			m_testsets = new[]
			{
				new DebuggableTestSet.TestSetGroup
				{
					// The group name is the binary path, the same string as the test case's
					// SuiteName.
					m_name = "BUILD/tests/K64F/GCC_ARM/TESTS/basic/timer/timer.bin",
					m_testCases = new[] { new CallFrame { TestID = "Timer ticks", Name = "Timer ticks", NumericID = 1, SuiteName = "BUILD/tests/K64F/GCC_ARM/TESTS/basic/timer/timer.bin" } },
				},
			},
		};
		// Per the asserts below, the finish line "Timer ticks;0;1" is read as a failure, and
		// "{{end;failure}}" ends the run.
		var board = new Board("{{__testcase_start;Timer ticks}}\r\ntick\r\n{{__testcase_finish;Timer ticks;0;1}}\r\n{{end;failure}}\r\n");
		var gdb = new GdbSession2(new GDBController.GDBSettings(), VisualGDB.Backend.RegularExpressionCollection.BuildGDBSessionProfile());
		int timeout = 0;
		using (var runner = new GreenteaTestRunner(board, gdb, null, tests, new GreenteaTestSelection(), new GreenteaTestReportingChannel(), null, "monitor reset"))
		{
			// Receives the seconds from the binary's timeout line, checked to be 20 below.
			runner.OnProcessStarted += seconds => timeout = seconds;
			runner.CancelTestExecution();
			var reader = new TestReportingProtocolReader();
			// The first packet is the board's plain "mbed boot" line with its "\r\n" reduced to
			// "\n". The sync and timeout lines produce no packets.
			Assert.Equal("mbed boot\n", Assert.IsType<TestReportingProtocolReader.TestMessagePacket>(reader.ReadPacket(runner)).Message);
			Assert.Equal("Timer ticks", Assert.IsType<TestReportingProtocolReader.TestStartingPacket>(reader.ReadPacket(runner)).TestName);
			Assert.Equal("tick\n", Assert.IsType<TestReportingProtocolReader.TestMessagePacket>(reader.ReadPacket(runner)).Message);
			Assert.IsType<TestReportingProtocolReader.TestFailedPacket>(reader.ReadPacket(runner));
			Assert.IsType<TestReportingProtocolReader.TestEndedPacket>(reader.ReadPacket(runner));
			// After the end line the reader returns null.
			Assert.Null(reader.ReadPacket(runner));

			Assert.Equal(20, timeout);
			// The host sent one sync line: a 36-character id of hex digits and dashes, ended by
			// "\n" alone.
			Assert.Matches(@"^\{\{__sync;[0-9a-f-]{36}\}\}\n$", board.Received.ToString());
			// Once synced, the watchdog's call sends nothing more.
			runner.CancelTestExecution();
			Assert.Matches(@"^\{\{__sync;[0-9a-f-]{36}\}\}\n$", board.Received.ToString());
		}
	}

	/// <summary>
	/// A run of greentea tests debugs the binary of the first suite among them (tests without a
	/// suite are left out); its report needs the project's COM port. Other test selections are not
	/// the runner's.
	/// </summary>
	[Fact]
	public void ARunDebugsTheBinaryOfTheFirstSuiteAndNeedsTheComPort()
	{
		var settings = new VisualGDBProjectSettings2 { Project = new VisualGDB.ExternalProjectSubsystems.Embedded.mbed.MbedProjectSubsystemSettings() };
		var ideInfo = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging { TargetPath = "BUILD/app.elf" };
		var tests = new[]
		{
			new CallFrame { TestID = "loose", Name = "loose" },
			new CallFrame { TestID = "Timer ticks", Name = "Timer ticks", SuiteName = "BUILD/tests/timer.bin" },
			new CallFrame { TestID = "UART echo", Name = "UART echo", SuiteName = "BUILD/tests/uart.bin" },
		};
		using (var context = new DebugLaunchContext(settings, null, new GDBSessionLaunchOptions(ideInfo), null, LaunchMode.Default, PathSegments.ContextKind.Default))
		{
			// A selection from another framework gets no runner, and the ELF path stays the one
			// from the debugging info.
			Assert.Null(ProjectTestRunnerFactory.Create(context, new TestFrameworkDefinition.TestPlatform { TestSelection = new ESPIDFTestSelection() }, tests));
			Assert.Equal("BUILD/app.elf", context.ElfFilePath);

			var platform = new TestFrameworkDefinition.TestPlatform { TestSelection = new GreenteaTestSelection(), TestReportChannel = new GreenteaTestReportingChannel() };
			var run = ProjectTestRunnerFactory.Create(context, platform, tests);
			// The "loose" test has no suite and is skipped, so the first suite is timer.bin. The
			// UART suite's binary is not used.
			Assert.Equal("BUILD/tests/timer.bin", context.ElfFilePath);
			// The settings set no COM port, so taking a snapshot of the run throws.
			Assert.StartsWith("Unspecified COM port", Assert.Throws<Exception>(() => run.CaptureSnapshot()).Message);
		}
	}
}
