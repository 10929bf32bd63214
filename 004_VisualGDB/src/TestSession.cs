/*
 * Drives one unit-test run under the debugger: it rewrites the launch settings so the program
 * knows which tests to run and where to report, then supplies the stream through which results
 * arrive. Execute must run before OpenStream, because OpenStream reads the pipe name and subsystem
 * test run that Execute sets up. OpenStream picks the receiving stream by channel type, sets
 * breakpoints for selection and hooks, and subscribes to session events. Hook stops then write
 * failures or completion into that stream, and Dispose deletes temporary files before disposing
 * it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BSPEngine;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;
using VisualGDBExtensibility;
using VisualGDB.Backend.Subsystems;
using static VisualGDB.TestEngine.TestSelectionModeBase;
using VisualGDB.TestEngine;

class TestSession : TestRunnerBase, ITestSession, IDisposable
{
	/// <summary>
	/// Holds the stream returned by OpenStream; failures, messages and completion are written to
	/// it.
	/// </summary>
	SnapshotData _TestReportBuilder;
	CommandArgs2 _LogTarget;
	/// <summary>
	/// When set, a reported failure leaves the program stopped at the failure instead of resuming
	/// it.
	/// </summary>
	bool _AllowTestResume;
	readonly VisualGDB.TestEngine.TestFrameworkDefinition.TestPlatform _TestPlatform;
	/// <summary>
	/// Set by Execute for pipe and socket channels: a socket name, a Windows named-pipe path, or a
	/// FIFO path on the remote target; Dispose tries to delete it.
	/// </summary>
	string PipeName;
	string _ResponseFile;
	/// <summary>
	/// Test run created by the build test runner subsystem, or null when the session has none; when
	/// present it supplies the report stream and is reset on each tick.
	/// </summary>
	ISnapshotSource _ConfiguredSubsystemInterrupter;

	/// <summary>
	/// The project's value in Properties takes precedence over the platform default property.
	/// Seconds become milliseconds, so "30" gives 30000. Null means neither value parsed as an
	/// integer, and the constructor turns that into 0.
	/// </summary>
	static int? GetTestTimeout(TestFrameworkSettings testConfiguration)
	{
		string timeoutString = null;
		int timeout;
		if (testConfiguration?.Properties?.TryGetValue("com.dravidor.testsettings.timeout", out timeoutString) == true && int.TryParse(timeoutString, out timeout))
			return timeout * 1000;

		if (testConfiguration?.Configuration?.ConfigurableProperties != null)
		{
			if(testConfiguration.Configuration.ConfigurableProperties.GetDefaultPropertyValues().TryGetValue("com.dravidor.testsettings.timeout", out timeoutString) && int.TryParse(timeoutString, out timeout))
				return timeout * 1000;
		}

		return null;
	}

	public TestSession(DebugLaunchContext context, TestFrameworkSettings testConfiguration, IEnumerable<CallFrame> tests, bool allowTestRestart)
		: base(context, GetTestTimeout(testConfiguration) ?? 0, tests)
	{
		_TestPlatform = testConfiguration.Configuration;
		_AllowTestResume = allowTestRestart;
	}
	
	public override void Execute()
	{
		ArgumentBasedTestSelection argumentBasedTestSelection;

		if (_TestPlatform.TestReportChannel is TestReportChannelBase.SemihostingBasedTestChannel)
			(Session.q as IDebugController)?.Detach();

		((ProjectContext4)Session).Configuration.Debug.AdditionalGDBSettings.ExamineMemoryWithXCommand = true;

		if ((argumentBasedTestSelection = _TestPlatform.TestSelection as ArgumentBasedTestSelection) != null)
		{
			if(!(((ProjectContext4)Session).Configuration.Debug is DirectDebugSubsystemSettingsBase directDebugSettings))
				throw new Exception(@"Argument-based test selection only works with debug subsystems based on DirectDebugSubsystemSettingsBase");

			var replacer = new BuildLogSink();
			// Builds one argument per accepted test and joins them with the separator, a space by
			// default. Before each expansion TestID, TestAddress in hex and, when the regex
			// matches, numbered group values 0, 1, ... are set. Example: two accepted tests
			// expanding to "a" and "b" give "a b".
			string argString = string.Join(argumentBasedTestSelection.PerTestArgumentSeparator ?? " ", Handlers.Where(IsAccepted).Select(t => 
			{
				replacer.SetVariableValue("TestID", t.TestID);
				replacer.SetVariableValue("TestAddress", string.Format("0x{0:x}", t.ReferenceAddress));
				if (argumentBasedTestSelection.TestIDRegex != null)
				{
					string id;
					// SecondaryID falls back to TestID when a test has no secondary ID.
					if(argumentBasedTestSelection.IDType == TestIDType.SecondaryID && t.SecondaryID != null)
						id = t.SecondaryID;
					else
						id = t.TestID;
					var match = argumentBasedTestSelection.TestIDRegex.Match(id);
					if (match.Success)
						for (int i = 0; i < match.Groups.Length; i++)
							replacer.SetVariableValue(i.ToString(), match.Groups[i].Value);
				}
				return replacer.ExpandVariables(argumentBasedTestSelection.PerTestArgumentTemplate);
			}).ToArray());
			// The joined list becomes the PerTestArguments variable of the global template, whose
			// expansion is the final command line; a null expansion becomes an empty string.
			replacer.SetVariableValue("PerTestArguments", argString);

			var debUISettings = directDebugSettings.LaunchGDBSettings as GDBLaunchParametersNewInstance;
			var cmdLine = replacer.ExpandVariables(argumentBasedTestSelection.GlobalArgumentTemplate) ?? "";
				
			// A too-long command line moves into a response file only on a remote target. Example:
			// with limit 100, a 150-character line is written to a GUID-named file in the working
			// directory, and the arguments become ResponseFileFormat with that path in place of
			// {0}.
			if (argumentBasedTestSelection.ResponseFileFormat != null && argumentBasedTestSelection.CommandLineLengthLimit > 0  && cmdLine.Length > argumentBasedTestSelection.CommandLineLengthLimit)
			{
				var virtualTarget = Session.TargetRunner;
				if (virtualTarget?.IsLocal == false)
				{
					_ResponseFile = virtualTarget.WorkingDirectory + "/vgdb-" + Guid.NewGuid().ToString() + ".args";
					virtualTarget.WriteAsciiFile(_ResponseFile, cmdLine);
					cmdLine = string.Format(argumentBasedTestSelection.ResponseFileFormat, _ResponseFile);
				}
			}

			// New-instance launches take the line as program arguments and Android standalone
			// executables as command-line arguments; other launch modes throw.
			if (debUISettings != null)
				debUISettings.ProgramArguments = cmdLine;
			else if (directDebugSettings is VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings androidLaunchParameters)
				androidLaunchParameters.StandaloneExeSettings.CommandLineArguments = cmdLine;
			else
				throw new Exception("Argument-based test selection only works with projects configured to launch a new instance");
		}

		if (_TestPlatform.TestReportChannel is TestReportChannelBase.PipeBasedTestChannelBase)
		{
			var ctrl = Session.TargetRunner;
			// Local sockets get a bare GUID and need an Android toolchain; a local or absent
			// runner gets a Windows named-pipe path; a remote target gets a FIFO made with mkfifo
			// in its working directory.
			if (_TestPlatform.TestReportChannel is TestReportChannelBase.LocalSocketTestChannelWithEnv || _TestPlatform.TestReportChannel is TestReportChannelBase.LocalSocketTestChannelWithHook)
			{
				PipeName = Guid.NewGuid().ToString();
				if (Session.ToolchainType != ToolchainType.AndroidApp && Session.ToolchainType != ToolchainType.AndroidTool)
					throw new Exception("Socket-based test reporting is only supported on Android");
			}
			else if (ctrl?.IsLocal ?? true)
			{
				var guid = @"VisualGDBTestPipe_" + Guid.NewGuid().ToString();
				PipeName = @"\\.\pipe\" + guid;
			}
			else
			{
				PipeName = ctrl.WorkingDirectory + "/" + Guid.NewGuid().ToString();
				var res = ctrl.RunCommand("mkfifo", "\"" + PipeName + "\"", null, null, -1, CommandFlags.None, null);
				if (!res.Success)
					throw new Exception("Failed to create a temporary pipe for reading the test reports");
			}

			if (_TestPlatform.TestReportChannel is TestReportChannelBase.PipeBasedTestChannelWithEnv envChannel)
			{
                if (!(((ProjectContext4)Session).Configuration.Debug is DirectDebugSubsystemSettingsBase directDebugSettings))
					throw new Exception(@"Pipe-based test reporting only works with debug subsystems based on DirectDebugSubsystemSettingsBase");

                if (directDebugSettings.LaunchGDBSettings is GDBLaunchParametersNewInstance debUISettings)
					debUISettings.ProgramEnvironment += "|" + envChannel.EnvironmentVariableName + "=" + PipeName;
				else if (directDebugSettings is VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings androidLaunchParameters)
				{
					if (androidLaunchParameters.StandaloneExeSettings.Environment == null)
						androidLaunchParameters.StandaloneExeSettings.Environment = new ModifiedEnvirionment();
					androidLaunchParameters.StandaloneExeSettings.Environment.Records.Add(new ModifiedEnvirionment.Record(envChannel.EnvironmentVariableName, PipeName));
				}
				else
					throw new Exception("Pipe-based test reporting only works with projects configured to launch a new instance");
			}
		}

		// Only accepted tests are passed to the subsystem; the result stays null when the session
		// has no such subsystem.
		_ConfiguredSubsystemInterrupter = Session.GetSubsystem<IBuildTestRunner>(false)?.CreateTestRun(Session, _TestPlatform, Handlers.Where(IsAccepted));
	}

	public override void PollSession()
	{
		base.PollSession();
		// After the base poll, the report is completed with the ProgramExited stage; for
		// timestamp-gated streams this blocks until the stream has closed.
		_TestReportBuilder?.CompleteReport(ReportStage.ProgramExited, Session?.q?.Profile);
	}

	protected override void Tick()
	{
		base.Tick();

		_ConfiguredSubsystemInterrupter?.Reset();
	}

	public override TestReportingProtocolReader.IBasicStream OpenStream()
	{
		// When the program stops at the hooked entry, the test vector is filtered on a new thread
		// while a hold on the stopped session is open; the thread disposes the hold when done.
		if (_TestPlatform.TestSelection is HookBasedTestSelection hbs)
		{
			string error;
			var helperBP = Session.q.Profile.Options.TrySetBreakpoint(hbs.HookedEntry, out error, false, false);
			if (helperBP == null)
				throw new Exception("Failed to create a breakpoint at " + hbs.HookedEntry + ": " + error);

			// A fresh marker object identifies this breakpoint. Only stops at a breakpoint whose Tag
			// is this exact object are handled below.
			helperBP.Tag = new object();
            Session.q.Profile.StopPreparing += (session, stop) =>
			{
				if (stop.Reason == GDBController.KnownStopReason.Breakpoint && (stop.Extra as GdbSession2.BreakpointManager.Breakpoint2)?.Tag == helperBP.Tag)
				{
					CompletionHandle handle = stop.Session.CreateHold(true);
					new Thread(() =>
					{
						using (handle)
							OnExamineTestSchedule(stop.Thread, hbs);
					}).Start();
				}
			};
		}
		else if (!(_TestPlatform.TestSelection is ArgumentBasedTestSelection) && _ConfiguredSubsystemInterrupter == null && !(_TestPlatform.TestSelection is ESPIDFTestSelection))
			throw new Exception("Unknown or undefined test selection mode");


		SnapshotData _receiverStream;
		
		if (_TestPlatform.TestReportChannel is TestReportChannelBase.SemihostingBasedTestChannel embeddedChannel)
		{
			if (!(Session.q is IDebugController ctrl))
				throw new Exception("Semihosting-based test channel can only be used with embedded debug subsystem");
			var receiver = new SemihostingReportStream(ctrl);
			int chNo = embeddedChannel.ChannelNumber;
			// Channel number 0 is replaced by a fixed default before the receiver is registered
			// with the controller.
			if (chNo == 0)
				chNo = 0x43;
			
			ctrl.ApplyOptions(chNo, receiver);
			
			_receiverStream = receiver;
		}
		else if (_TestPlatform.TestReportChannel is TestReportChannelBase.PipeBasedTestChannelBase pipeChannel)
		{
			if (_TestPlatform.TestReportChannel is TestReportChannelBase.LocalSocketTestChannelWithEnv
				|| _TestPlatform.TestReportChannel is TestReportChannelBase.LocalSocketTestChannelWithHook)
			{
				var target = Session.q.Profile as AndroidTarget;
				if (target == null)
					throw new Exception("Local socket-based test reporting is only supported for Android projects");


				TestReportChannelBase channel = _TestPlatform.TestReportChannel;
				// In the hook variant the program requests the socket name at a breakpoint, and
				// SendSocketName writes it into target memory from a separate thread under a hold.
				if (channel is TestReportChannelBase.LocalSocketTestChannelWithHook hookChannel)
				{
					string error;
					var helperBP = Session.q.Profile.Options.TrySetBreakpoint(hookChannel.ChannelSelectionHook, out error, false, false);
					if (helperBP == null)
						throw new Exception("Failed to create a breakpoint at " + hookChannel.ChannelSelectionHook + ": " + error);

					helperBP.Tag = new object();
                    Session.q.Profile.StopPreparing += (session, stop) =>
					{
						if (stop.Reason == GDBController.KnownStopReason.Breakpoint && (stop.Extra as GdbSession2.BreakpointManager.Breakpoint2)?.Tag == helperBP.Tag)
						{
							CompletionHandle handle = stop.Session.CreateHold(true);
							new Thread(() =>
							{
								using (handle)
									SendSocketName(target, hookChannel, stop.Thread);
							}).Start();
						}
					};
				}

				// Only one of the two socket channel types applies, so at most one ready-hook is
				// found; it is null when the channel sets none.
				string connectionReadyHook = (_TestPlatform.TestReportChannel as TestReportChannelBase.LocalSocketTestChannelWithEnv)?.SocketReadyHook ?? (_TestPlatform.TestReportChannel as TestReportChannelBase.LocalSocketTestChannelWithHook)?.SocketReadyHook;

				_receiverStream = new SocketReportStream(target, PipeName, pipeChannel.PipeTimestampVariableName, connectionReadyHook);
			}
			else
			{
				var runner = Session.TargetRunner;
				ConnectionTarget connectionTarget = runner?.target;

				// The reader depends on the connection: SSH command runners, the local file
				// system, custom targets exposing raw pipes, and other SSH file system hosts;
				// anything else throws.
				if (connectionTarget is CommandRunnerBase commandRunner)
					_receiverStream = _TestReportBuilder = new SshCatReportStream(commandRunner.Distro, PipeName, pipeChannel.PipeTimestampVariableName);
				else if (connectionTarget is LocalFileSystem)
					_receiverStream = _TestReportBuilder = new LocalPipeReportStream(System.IO.Path.GetFileName(PipeName), pipeChannel.PipeTimestampVariableName);
				else if (connectionTarget is CustomTarget customTarget)
				{
					if (!(customTarget.PluginTarget is ITargetWithRawPipes extendedVT))
						throw new Exception("Remote target does not implement the ITargetWithRawPipes interface.");
					_receiverStream = _TestReportBuilder = new RawStreamReportStream(extendedVT.OpenPipeForReading(PipeName), pipeChannel.PipeTimestampVariableName);
				}
				else
				{
					SshConnectionInfo sshConnection = (connectionTarget as FileSystemHost)?.Connection;
					if (sshConnection == null)
						throw new Exception("Pipe-based test reporting only supported on SSH-based Linux targets");
					_receiverStream = _TestReportBuilder = new RemoteShellReportStream(sshConnection, PipeName, pipeChannel.PipeTimestampVariableName);
				}
			}
		}
		else if (_ConfiguredSubsystemInterrupter != null)
		{
			// The subsystem test run supplies the stream and reports timeout changes; with resume
			// allowed, each failure it reports stops the program.
			_receiverStream = _ConfiguredSubsystemInterrupter.CaptureSnapshot();
			_ConfiguredSubsystemInterrupter.ProgressChanged += OnTimeoutUpdated;
			if (_AllowTestResume)
				_ConfiguredSubsystemInterrupter.ItemChanged += AbortExecutionAfterTestFailed;
		}
		else if (_TestPlatform.TestReportChannel is ESPIDFTestReportingChannel espChannel)
		{
			if (!(_TestPlatform.TestSelection is ESPIDFTestSelection espSelection))
				throw new Exception("Greentea test reporting can only be used with greentea test selector");
			// Greentea reporting needs the matching selection; the receiver gets the accepted-test
			// filter and, with resume allowed, stops at failures.
			var greenteaReceiver = new GreenteaReportChannel(Session.q.Profile, Session, espSelection, espChannel, Handlers, new TestContainer.FrameFilter(IsAccepted));
			if (_AllowTestResume)
				greenteaReceiver.u += AbortExecutionAfterTestFailed;
			_receiverStream = greenteaReceiver;
		}
		else
			throw new Exception("Unknown or undefined test report channel");

		// A hook that cannot be set fails the run only if it is Required. The hook itself goes
		// into the breakpoint's Tag so OnExamineHook can recognise it by type.
		if (_TestPlatform.TestHooks != null)
		{
			foreach(var hook in _TestPlatform.TestHooks)
			{
				string error;
				var helperBP = Session.q.Profile.Options.TrySetBreakpoint(hook.Expression, out error, false, false);
				if (helperBP == null)
				{
					if (hook.Required)
						throw new Exception("Failed to create a breakpoint at " + hook.Expression + ": " + error);
				}
				else
					helperBP.Tag = hook;
			}
            // Subscribed once after all hooks are set; the handler also sees stops that are not
            // hook breakpoints.
            Session.q.Profile.StopPreparing += OnExamineHook;
		}
		
		// Each DataReady event refreshes LastActivity and clears Error through UpdateTestTimeout.
		if (_receiverStream != null)
			_receiverStream.DataReady += UpdateTestTimeout;
		
		_TestReportBuilder = _receiverStream;

		// Console output is forwarded to the report as info messages; the primary source is
		// preferred and the secondary used when the primary has no console.
		_LogTarget = Session.LogSink.GetSource(GdbLogSink.LogSource.Primary)?.Console ?? Session.LogSink.GetSource(GdbLogSink.LogSource.Secondary)?.Console;
		_LogTarget?.AddListener(this);
		Session.LogSink.SourceChanged += OnLogSourceChanged;
		Session.q.Profile.StopReceived += OnInferiorStopped;
		return _receiverStream;
	}
	
	/// <summary>
	/// The stop is shown as a signal with a failure message. A positive args.ErrorCode is kept in
	/// Context as Code; zero or less leaves Context cleared.
	/// </summary>
	void AbortExecutionAfterTestFailed(object sender, ItemEventArgs2 args)
	{
		ItemEventArgs meta = args.Hold.GetStopEvent();
		meta.Reason = GDBController.KnownStopReason.SignalReceived;
		meta.Description = "The current test has reported a failure.\r\nPlease examine the call stack to understand what caused it.";
		
		if(args.ErrorCode > 0)
			Context = new ErrorContext { Code = args.ErrorCode, Message = meta.Description };
		
		args.StopProgram = true;
	}

	void OnInferiorStopped(ResponseSession session, ItemEventArgs meta)
	{
		// A program exit completes the report with ProgramExited, which for timestamp-gated
		// streams waits until the stream itself has closed.
		if (meta.Reason == GDBController.KnownStopReason.Exited)
			_TestReportBuilder.CompleteReport(ReportStage.ProgramExited, null);
	}

	void UpdateTestTimeout(object sender, EventArgs e)
	{
		LastActivity = DateTime.Now;
		Error = null;
	}

	void OnLogSourceChanged(GdbLogSink.LogSource source, SubsystemChangedArgs args)
	{
		// Only changes of the primary source are followed; the listener is removed from the old
		// console before joining the new one, so messages are not forwarded twice.
		if (ReferenceEquals(_LogTarget, args.Console) || source != GdbLogSink.LogSource.Primary)
			return;

		_LogTarget?.RemoveListener(this);
		_LogTarget = args.Console;
		_LogTarget?.AddListener(this);
	}
	
	void OnExamineHook(ResponseSession session, StopContext stop)
	{
		// Context is cleared on every stop, so an error context lasts only until the next stop is
		// examined.
		Context = default(ErrorContext);

		if (stop.Reason != GDBController.KnownStopReason.Breakpoint)
		{
			// A non-breakpoint stop while Error is set is relabelled as a signal carrying the
			// error message. With resume allowed, Error is cleared and LastActivity is set to its
			// minimum.
			Exception error = Error;
			if (error != null)
			{
				using (CompletionHandle handle = stop.Session.CreateHold(false))
				{
					var reason = handle.GetStopEvent();
					reason.Reason = GDBController.KnownStopReason.SignalReceived;
					reason.Description = error.Message;
				}

				if (_AllowTestResume)
				{
					Error = null;
					LastActivity = DateTime.MinValue;
				}
			}
		}

		if (stop.Reason == GDBController.KnownStopReason.Breakpoint)
		{
			var hook = (stop.Extra as GdbSession2.BreakpointManager.Breakpoint2)?.Tag as TestHook;
			if (hook != null)
			{
				// The hook runs on its own thread with a hold open; RunHook continues, shuts down
				// or stays stopped, then disposes the hold.
				CompletionHandle handle = stop.Session.CreateHold(false);
				new Thread(() => RunHook(session, stop, hook, handle)).Start();
			}
		}
	}

	void RunHook(ResponseSession session, StopContext stop, TestHook hook, CompletionHandle handle)
	{
		using (handle)
		{
			var status = ApplyTestHook((GdbSession2)session, stop.Thread, hook);
			switch (status)
			{
				// After the completion hook the program continues only if the session host asks
				// for it; otherwise the debug session shuts down.
				case TestHookResult.Continue:
					if ((Session.q as IDebugSessionHost)?.ContinueAfterTests ?? false)
						handle.Continue();
					else
						((GdbSession2)session).Shutdown();
					break;
				case TestHookResult.Finish:
					((GdbSession2)session).Shutdown();
					break;
				// Without resume, the failure is only recorded and execution goes on. With resume,
				// the program stays stopped and the stop shows as a failure signal; a positive
				// SkippedFrames becomes Context's Code.
				case TestHookResult.Failure:
					if (!_AllowTestResume)
					{
						handle.Continue();
						break;
					}
					var am = handle.GetStopEvent();
					am.Reason = GDBController.KnownStopReason.SignalReceived;
					am.Description = "The current test has reported a failure.\r\nPlease examine the call stack to understand what caused it.";
					if (hook.SkippedFrames > 0)
						Context = new ErrorContext { Code = hook.SkippedFrames, Message = am.Description };
					break;
				// Stop and any other result resume the program.
				default:
					handle.Continue();
					break;
			}
		}
	}

	TestHookResult ApplyTestHook(GdbSession2 session, RegisterRef frame, TestHook hook)
	{
		// Completion hooks finish the report; fail hooks write a failure packet and may end the
		// report; any other hook returns Stop, which RunHook resumes.
		if (hook is TestHook.TestsCompletedHook)
		{
			_TestReportBuilder?.CompleteReport(ReportStage.StoppedAtHook, session);
			return TestHookResult.Continue;
		}
		else if (hook is TestHook.GenericFailHook failHook)
		{
			ReportFailure(session, ResponseSession.DebugThread.FromThreadRef(frame), failHook.FailMessage, failHook.SkippedFrames, failHook.AbortFurtherTests);
			return TestHookResult.Failure;
		}
		else
			return TestHookResult.Stop;
	}

	enum TestHookResult
	{
		Stop,
		Finish,
		Continue,
		Failure
	}
	
	public override void ReportFailure(GdbSession2 session, ResponseSession.DebugThread thread, string errorMessage, int callFramesToSkip, bool abortTestRun)
	{
		// WriteReport runs the stage hook before queuing, so with a timestamp-gated stream the
		// failure is queued only after the pipe has caught up. With abortTestRun the report is
		// completed at once, so readers see end of stream once the buffer drains.
		var packet = BuildFailurePacket(session, thread, errorMessage, callFramesToSkip);
		if (packet != null)
		{
			_TestReportBuilder?.WriteReport(packet.Synthesize(), ReportStage.StoppedAtHook, session);
		}

		if (abortTestRun)
			_TestReportBuilder?.CompleteReport(ReportStage.StoppedAtHook, session);
	}

	void SendSocketName(AndroidTarget target, TestReportChannelBase.LocalSocketTestChannelWithHook hookChannel, RegisterRef frame)
	{
		try
		{
			ulong address;
			// The name-area expression is evaluated in the stopped frame to get a target address,
			// and the pipe name is written there as UTF-8 with a terminating NUL. Errors are shown
			// through AppHost.Invoke rather than thrown, because this runs on its own thread.
			if (!GDBController.GDBWorkaroundDatabase.ParseAddr(target.EvaluateInRegister(hookChannel.PipeNameAreaAddress, frame, 0, true), out address))
				throw new Exception("Failed to extract the address from " + hookChannel.PipeNameAreaAddress);

			if (PipeName == null)
				throw new Exception("Test result socket not defined");

			byte[] data = Encoding.UTF8.GetBytes(PipeName + "\0");
			if (!target.WriteMemory(address, data, data.Length))
				throw new Exception("Failed to send test reporting socket name");
		}
		catch (Exception ex)
		{
			AppHost.Invoke(() => Dialogs2.ShowException(ex));
		}
	}

	void OnExamineTestSchedule(RegisterRef frame, HookBasedTestSelection stdSelection)
	{
		try
		{
			ulong testCount;
			// Reads the count and address of the target's test pointer array in the hook frame,
			// then reads the whole array at once. Example: 3 tests with 4-byte pointers read 12
			// bytes.
			if (!GDBController.GDBWorkaroundDatabase.ParseAddr(Session.q.Profile.EvaluateInRegister(stdSelection.TestCountExpression, frame, 0, false), out testCount))
				throw new Exception("Cannot query scheduled test count");

			int pointerSize = Session.q.Profile.PrimitiveTypes.PointerSize;
			
			ulong arrayAddress;
			if (!GDBController.GDBWorkaroundDatabase.ParseAddr(Session.q.Profile.EvaluateInRegister(stdSelection.AddressOfTestArrayExpression, frame, 0, false), out arrayAddress))
				throw new Exception("Cannot query scheduled test vector address");
			
			uint errCode;

			var testVector = Session.q.Profile.ReadMemory(arrayAddress, (int)testCount * pointerSize, out errCode);
			
			if (testVector == null || testVector.Length != (int)testCount * pointerSize || errCode != 0)
				throw new Exception("Failed to read scheduled test vector");


			bool needsUpdating = false;
			string nameTemplate = (stdSelection as HookBasedTestSelectionViaNames)?.TestNameExpression;

			for (int i = 0; i < (int)testCount; i++)
			{
				UInt64 addr;
				// Each entry is decoded in host byte order at offset i times the pointer size;
				// only 2, 4 and 8 byte pointers are handled.
				if (pointerSize == 2)
					addr = BitConverter.ToUInt16(testVector, i * pointerSize);
				else if (pointerSize == 4)
					addr = BitConverter.ToUInt32(testVector, i * pointerSize);
				else if (pointerSize == 8)
					addr = BitConverter.ToUInt64(testVector, i * pointerSize);
				else
					throw new Exception("Unexpected pointer size: " + pointerSize.ToString());
				
				string name = null;
				
				if (nameTemplate != null)
					name = KeyValueSplitter.ExpandPlaceholders(nameTemplate, (s, format) => ExpandTestVariable(s, format, addr, i, frame), ':');
				
				CallFrame testEntry;
				bool remove = false;

				// A non-empty expanded name is matched against TestID. Otherwise the entry's address is
				// matched against ReferenceAddress.
				if (!string.IsNullOrEmpty(name))
					testEntry = Handlers.FirstOrDefault(t => t.TestID == name);
				else
					testEntry = Handlers.FirstOrDefault(t => t.ReferenceAddress == addr);
				// A lookup with no match yields an entry with a null TestID, which marks the test as
				// unrecognised.
				if (testEntry.TestID == null)
				{
					_TestReportBuilder?.WriteMessage(TestReportingProtocolReader.TestMessageSeverity.tmsWarning, string.Format("Skipping unrecognized test at address 0x{0:x}", addr));
					remove = true;
				}
				else
					remove = !IsAccepted(testEntry);

				// A removed test is disabled by zeroing its pointer in the local copy; entry 1
				// with 4-byte pointers clears bytes 4 to 7. The array is written back only if some
				// entry changed.
				if (remove)
				{
					for (int j = 0; j < pointerSize; j++)
						testVector[i * pointerSize + j] = 0;
					needsUpdating = true;
				}
			}
			
			if (needsUpdating && !Session.q.Profile.WriteMemory(arrayAddress, testVector, (int)testCount * pointerSize))
				throw new Exception("Failed to update scheduled test vector");
		}
		catch (Exception ex)
		{
			// Any failure here becomes an error message in the test report instead of an
			// exception.
			_TestReportBuilder?.WriteMessage(TestReportingProtocolReader.TestMessageSeverity.tmsError, "Failed to select tests to run: " + ex.Message);
		}
		
	}

	string ExpandTestVariable(string s, string format, ulong addr, int testID, RegisterRef frame)
	{
		if (s == "#")
			return testID.ToString();
		else if (s == "&")
			return string.Format("0x{0:x}", addr);

		// A null evaluation throws, which OnExamineTestSchedule turns into an error message.
		var val = Session.q.Profile.EvaluateInRegister(s, frame, 0, false);
		if (val == null)
			throw new Exception("Failed to compute test name - could not evaluate '" + s + "'");
		
		if (format == "s")
			val = GdbSession2.TrimTrailingQuote(val);
		
		return val;
	}

	public void LogMessage(object sender, string message)
	{
		if(string.IsNullOrEmpty(message))
			return;
		
		_TestReportBuilder?.WriteMessage(TestReportingProtocolReader.TestMessageSeverity.tmsInfo, message);
	}
	
	public void OnTimeoutChanged(object sender, int? resultCode)
	{
	}

	public override void Dispose()
	{
		// Temporary files are removed through the target runner, ignoring failures, before the
		// report stream and base are disposed.
		if(PipeName != null || _ResponseFile != null)
		{
			try
			{
				var ctrl = Session.TargetRunner;
				if(PipeName != null)
					ctrl.TryRemoveFile(PipeName);
				if (_ResponseFile != null)
					ctrl.TryRemoveFile(_ResponseFile);
			}
			catch
			{
			}
		}
		_TestReportBuilder?.Dispose();
		base.Dispose();
	}

	void OnTimeoutUpdated(int seconds)
	{
		// Seconds become milliseconds, so 5 becomes 5000.
		SetTimeout(seconds * 1000);
	}
}
