/*
 * Runs embedded integration tests against a live GDB session on a worker thread and streams start,
 * message, failure and end packets to the caller. OpenStream creates a StopWaiter that captures
 * every debugger stop, then starts DoRunTests, which waits for the first stop and runs each
 * accepted test through a TestStepExecutor. The executor carries out the test's steps in order,
 * and each resume waits on the StopWaiter for the next stop before checking its reason. A failing
 * step throws TestStepException, which either ends the whole run (fail-fast) or is reported before
 * the next test starts. When the run ends, the stream is finished, the last stop is handed back to
 * the session, and CurrentTest is cleared.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB.Backend.Embedded.IntegrationTests;
using VisualGDB.Common_GUI;
using static VisualGDB.TestEngine.TestReportingProtocolReader;
using VisualGDBExpressions;
using VisualGDBExtensibility;
using static VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet;

internal class EmbeddedTestRunner : TestRunnerBase
{
    /// <summary>
    /// 30 * 60 * 1000 = 1,800,000, passed to the base constructor as the run duration.
    /// </summary>
    const int TestDuration = 30 * 60 * 1000;
    System.Threading.Thread _WorkThread;
    /// <summary>
    /// Returned by the custom-command registration and disposed in Dispose; it is null when no
    /// action runner or instance exists.
    /// </summary>
    readonly IDisposable _gdbCustomCommand;
    /// <summary>
    /// When set, the first step failure ends the whole run instead of moving on to the next test.
    /// </summary>
    readonly bool _failFast;
    Test _CurrentTest;

    public event Action CurrentTestChanged;
    public event Action<Test, Exception> TestFailed;

    public Test CurrentTest
    {
        get { return _CurrentTest; }
        // Raises CurrentTestChanged on every assignment, even when the value is the same. Because
        // DoRunTests sets it, handlers run on the worker thread.
        set
        {
            _CurrentTest = value;
            CurrentTestChanged?.Invoke();
        }
    }

    /// <summary>
    /// Outgoing packet stream shared by the worker thread and ReportFailure; OpenStream returns it
    /// to the caller, and DoRunTests finishes it.
    /// </summary>
    private ReportStream _responseAvailable = new ReportStream();
    /// <summary>
    /// One tag index shared by every executor in the run, so tag lookups reuse the same index
    /// across tests.
    /// </summary>
    private CodeTagIndex _codeTagLookup = new CodeTagIndex();

    public EmbeddedTestRunner(DebugLaunchContext context, IEnumerable<CallFrame> runTests, bool failFast)
        : base(context, TestDuration, runTests)
    {
        // The null-conditional calls make registration optional: with no runner, nothing is
        // registered and Dispose skips it.
        _gdbCustomCommand = AppHost.ActionRunner?.Instance?.RegisterCustomCommandSupport();
        _failFast = failFast;
    }

    public override IBasicStream OpenStream()
    {
        GdbSession2 session = Session.q.Profile;
        if (session == null)
            throw new Exception("Missing GDB session object");

        // When a controller reports that it is attached, the session's current state is released
        // before the stop filter is installed.
        if ((Session.q as IDebugController)?.IsAttached() ?? false)
            session.ReleaseCurrent();

        // The waiter registers itself on the session at this point, so stops that happen before
        // the worker thread runs are still recorded.
        StopWaiter waiter = new StopWaiter(session, StopSignal, (Session.q as IDebugController)?.Settings);

        // Tests run on their own thread so that OpenStream can return the stream at once; the
        // caller then reads packets while the tests produce them.
        _WorkThread = new Thread(() => { DoRunTests(waiter); });
        _WorkThread.Start();

        return _responseAvailable;
    }

    void DoRunTests(StopWaiter waiter)
    {
        try
        {
            using (waiter)
            {
                // Only handlers that pass IsAccepted and carry a test object are run; the rest are
                // skipped silently.
                CallFrame[] tests = Handlers.Where(IsAccepted).Where(t => t.Test != null).ToArray();
                bool first = true;

                // Waits for the target's initial stop before the first step. If StopSignal fires
                // first, OperationCanceledException drops to the outer catch.
                waiter.WaitForStop();

                foreach (CallFrame test in tests)
                {
                    _responseAvailable.Write(new TestStartingPacket
                    {
                        TestName = test.Name
                    });

                    // Every test after the first calls Enable(false) on the controller before it
                    // starts. A session that is not an IDebugController cannot do this, and the
                    // throw ends the whole run.
                    if (first)
                        first = false;
                    else if (Session.q is IDebugController controller)
                        controller.Enable(false);
                    else
                        throw new Exception("Don't know how to reset this application type after running one test");

                    CurrentTest = test.Test;

                    if (test.Test is EmbeddedIntegrationTest testCase)
                    {
                        try
                        {
                            // The executor's Dispose deletes the breakpoints the test still holds,
                            // so the next test starts without them.
                            using (TestStepExecutor ae = new TestStepExecutor(Session, waiter, testCase, test.FilePath, _codeTagLookup))
                                ae.Execute(_responseAvailable);
                        }
                        catch (TestStepException ex)     //Not a framework crash but an expected validation failure
                        {
                            TestFailed?.Invoke(testCase, ex);
                            // Once recorded, the failure stays on the waiter, and its Dispose
                            // reports the final stop as a failed test.
                            waiter.RecordFailure(ex);
                            // With fail-fast, the rethrow leaves the loop; the outer catch reports
                            // the failure and writes the end packet. Otherwise the failure is
                            // reported here, and the loop writes the end packet.
                            if (_failFast)
                                throw;
                            else
                                ReportFailure(Session.q.Profile, default(ResponseSession.DebugThread), ex.Message, 0, true);
                        }
                    }
                    else
                        throw new Exception("Invalid test type: " + test.Test.GetType());
                    _responseAvailable.Write(new TestEndedPacket());
                }
            }
            // Reached only when every test finished without an escaping exception; the waiter has
            // already been disposed at this point.
            Session.q.Profile.Shutdown();
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to run virtual tests");
            ReportFailure(Session.q.Profile, default(ResponseSession.DebugThread), ex.Message, 0, true);
            // Closes the test that was interrupted, so the reader sees a matching end packet after
            // the failure.
            _responseAvailable.Write(new TestEndedPacket());
        }
        finally
        {
            // Runs on every path so that readers of the stream are released even after a crash.
            _responseAvailable.Finish();
            try
            {
                // Exceptions thrown by CurrentTestChanged handlers are swallowed here so that the
                // finally block always completes.
                CurrentTest = null;
            }
            catch
            {
            }
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        _responseAvailable?.Dispose();
        _gdbCustomCommand?.Dispose();
    }

    /// <summary>
    /// Tests run on the thread that OpenStream starts, so there is nothing to do here.
    /// </summary>
    public override void Execute()
    {
    }

    public override void ReportFailure(GdbSession2 session, ResponseSession.DebugThread thread, string text, int level, bool isUnhandled)
    {
        // The base class builds the packet first. A null result falls back to a packet that holds
        // only the plain error text.
        TestFailedPacket packet = BuildFailurePacket(session, thread, text, level);

        if (packet == null)
        {
            TestFailedPacket.TestObject[] testObjects = new TestFailedPacket.TestObject.ErrorSummary[]
            {
                new TestFailedPacket.TestObject.ErrorSummary(text)
            };
            packet = new TestFailedPacket(testObjects);
        }

        _responseAvailable.Write(packet);
    }

    /// <summary>
    /// Captures debugger stops for the test thread. The session calls Accepts on each stop, and
    /// WaitForStop blocks until one arrives or the run is aborted.
    /// </summary>
    private class StopWaiter : IDisposable, IRequestFilter
    {
        public readonly GdbSession2 gdbSession;
        /// <summary>
        /// Most recent stop. It is cleared before each command, so a null value means no stop has
        /// been seen since the last command.
        /// </summary>
        private ItemEventArgs _StopInfo;
        private readonly EventWaitHandle _ExternalAbort;
        private readonly DebugSettings2 _HaltWatchdog;
        private Exception _TestException;
        /// <summary>
        /// Signalled by Accepts and reset by OnCommandSending; WaitForStop waits on it.
        /// </summary>
        public ManualResetEvent stopSignal = new ManualResetEvent(false);

        public StopWaiter(GdbSession2 session, EventWaitHandle externalAbort, DebugSettings2 halt)
        {
            gdbSession = session;
            gdbSession.AddStopFilter(this);
            gdbSession.CommandSending += OnCommandSending;
            _ExternalAbort = externalAbort;
            _HaltWatchdog = halt;
        }

        void OnCommandSending(ResponseSession session, ExecutionState2 state)
        {
            // Resetting before each command makes WaitForStop wait for the stop that this command
            // causes, not an earlier one.
            stopSignal.Reset();
            _StopInfo = null;
        }

        public void Dispose()
        {
            gdbSession.RemoveStopFilter(this);
            gdbSession.CommandSending -= OnCommandSending;
            // The last captured stop is handed back to the session so it can process the stop once
            // the tests release it.
            ItemEventArgs lastStopInfo = _StopInfo;
            if (lastStopInfo != null)
            {
                if (_TestException != null)
                {
                    // If any test failed during the run, the final stop is reported as a received
                    // signal that carries the failure message.
                    lastStopInfo.Reason = GDBController.KnownStopReason.SignalReceived;
                    lastStopInfo.Description = "Embedded integration test failed\r\n" + _TestException.Message;
                }
                gdbSession.ReportStopOrDefault(lastStopInfo);
            }
        }

        /// <summary>
        /// Records every stop, wakes the waiting thread and returns true for all of them.
        /// </summary>
        public bool Accepts(ItemEventArgs info)
        {
            _StopInfo = info;
            stopSignal.Set();
            return true;
        }

        public ItemEventArgs WaitForStop()
        {
            // WaitAny returns the index of the handle that fired, and index 1 is the external
            // abort, so an abort cancels the run even while a stop is pending.
            if (WaitHandle.WaitAny(new WaitHandle[] { stopSignal, _ExternalAbort }) == 1)
                throw new OperationCanceledException();
            // The watchdog is told the target responded. It is optional and skipped when the
            // controller has no settings.
            _HaltWatchdog?.TargetNotHung(gdbSession, _StopInfo);
            return _StopInfo;
        }

        public void RecordFailure(Exception ex)
        {
            _TestException = ex;
        }
    }

    /// <summary>
    /// Raised for an expected validation failure in a step. DoRunTests catches it separately from
    /// framework errors.
    /// </summary>
    private class TestStepException : Exception
    {
        public EmbeddedIntegrationTest.TestStep Step;
        public TestStepException(EmbeddedIntegrationTest.TestStep step, string message) : base(message)
        {
            Step = step;
        }
    }

    /// <summary>
    /// Runs one test's steps against the session. It holds that test's breakpoints and the tick
    /// counts of its stops.
    /// </summary>
    private class TestStepExecutor : IDisposable
    {
        readonly DebugLaunchContext Workspace;
        StopWaiter _Wrapper;
        EmbeddedIntegrationTest _Test;
        public readonly CodeTagIndex tagIndex;
        /// <summary>
        /// Directory of the test file; the relative paths of tags and files are resolved against
        /// it.
        /// </summary>
        string _BaseTestDir;
        /// <summary>
        /// Tick counts at the last two stops, shifted on every resume. For example, stops at 100
        /// and then at 250 leave 250 as the last and 100 as the one before.
        /// </summary>
        ulong? _LastTicks, _NextToLastTicks;
        /// <summary>
        /// Keyed by the test's own breakpoint number. Each breakpoint's Tag holds the same number
        /// so that a stop can be matched back to it.
        /// </summary>
        Dictionary<int, GdbSession2.BreakpointManager.Breakpoint2> _KeptBreakpoints = new Dictionary<int, GdbSession2.BreakpointManager.Breakpoint2>();

        public TestStepExecutor(DebugLaunchContext workspace, StopWaiter wrapper, EmbeddedIntegrationTest test, string opaqueTestName, CodeTagIndex codeTagLookup)
        {
            Workspace = workspace;
            _Wrapper = wrapper;
            _Test = test;
            _BaseTestDir = Path.GetDirectoryName(opaqueTestName);
            tagIndex = codeTagLookup;
        }

        /// <summary>
        /// Read fresh on each use; it is null when the session is not a debug controller or has no
        /// settings.
        /// </summary>
        DebugSettings2 _Chronometer => (Workspace?.q as IDebugController)?.Settings;

        public void Execute(ReportStream stream)
        {
            // Local to one Execute call, so time labels never carry over between tests. A reused
            // label number overwrites the earlier label.
            Dictionary<int, EmbeddedIntegrationTest.TestStep.CreateTimeLabel> timeLabels = new Dictionary<int, EmbeddedIntegrationTest.TestStep.CreateTimeLabel>();

            foreach (EmbeddedIntegrationTest.TestStep step in _Test.Steps.EnsureNotNull())
            {
                try
                {
                    // Each step moves to Running, then to Succeeded or Failed. The catch below
                    // marks the failure and rethrows, so later steps are not run.
                    step.Status = TrackableTaskStatus.Running;
                    switch (step)
                    {
                        case EmbeddedIntegrationTest.TestStep.CreateBreakpoint create:
                            {
                                // A number stays taken until a Delete step removes it, and after
                                // that it can be used again.
                                if (_KeptBreakpoints.ContainsKey(create.BreakpointNumber))
                                    throw new TestStepException(step, string.Format("Breakpoint #{0} already exists", create.BreakpointNumber));
                                var bp = CreateBreakpoint(create);
                                bp.Tag = create.BreakpointNumber;
                                _KeptBreakpoints[create.BreakpointNumber] = bp;
                                break;
                            }

                        case EmbeddedIntegrationTest.TestStep.ResumeExecution resume:
                            {
                                DoStep(resume);
                                // Blocks until the resume produces a stop, or until the run is
                                // aborted.
                                ExpectStopReasonForStep(resume, _Wrapper.WaitForStop());
                                break;
                            }

                        case EmbeddedIntegrationTest.TestStep.ModifyBreakpoint modify:
                            {
                                GdbSession2.BreakpointManager.Breakpoint2 bp = _KeptBreakpoints.GetOrDefault(modify.BreakpointNumber);
                                if (bp == null)
                                    throw new TestStepException(step, string.Format("Missing breakpoint #{0}", modify.BreakpointNumber));
                                switch (modify.Action)
                                {
                                    case BreakpointAction.Delete:
                                        _Wrapper.gdbSession.Options.DeleteBreakpoint(bp);
                                        // Removing the entry frees the number and keeps Dispose
                                        // from deleting the breakpoint a second time.
                                        _KeptBreakpoints.Remove(modify.BreakpointNumber);
                                        break;
                                    // Any action not listed leaves the breakpoint unchanged.
                                    case BreakpointAction.Enable:
                                        bp.IsEnabled = true;
                                        break;
                                    case BreakpointAction.Disable:
                                        bp.IsEnabled = false;
                                        break;
                                }
                                break;
                            }

                        case EmbeddedIntegrationTest.TestStep.RunGDBCommand cmd:
                            {
                                var output = _Wrapper.gdbSession.ExecuteUserInput(cmd.Command);
                                // Without a regex, any output, including none, passes. With one,
                                // the step passes if at least one console line matches.
                                if (cmd.OptionalReplyRegex != null)
                                {
                                    Regex rx = new Regex(cmd.OptionalReplyRegex);
                                    if (output?.ConsoleOutput == null)
                                        throw new TestStepException(step, "Unexpected empty output to " + cmd.Command);
                                    if (output.ConsoleOutput.FirstOrDefault(l => rx.IsMatch(l)) == null)
                                        throw new TestStepException(step, "None of the output lines of '" + cmd.Command + "' match '" + cmd.OptionalReplyRegex + "'");
                                }
                                break;
                            }

                        case EmbeddedIntegrationTest.TestStep.SetNextStatement next:
                            {
                                // Unlike a code-tag breakpoint, this uses the tag's own line, not
                                // the line after it.
                                var startFile = GetTaggedLocationFile(next, next.RelativeFilePath, next.TagName);
                                ulong address, addressEnd;
                                if (!_Wrapper.gdbSession.TryGetLineAddress(startFile.File, startFile.Line, out address, out addressEnd))
                                    throw new TestStepException(step, string.Format("Could not get address of line {0} in {1}", startFile.Line, startFile.File));
                                // The step fails if either the address lookup for the line or the
                                // write of that address returns false.
                                if (!_Wrapper.gdbSession.WriteMemory(address))
                                    throw new TestStepException(step, string.Format("Failed to set next staetment to 0x{0:x}", address));
                                break;
                            }

                        case EmbeddedIntegrationTest.TestStep.SetExpressionValue set:
                            {
                                string failureReason;
                                // The expression is resolved to an object first, so an evaluation
                                // failure and an assignment failure give separate messages.
                                var expr = _Wrapper.gdbSession.RunCommandByKind(set.Expression, -1, -1, out failureReason, null);
                                if (expr == null)
                                    throw new TestStepException(step, "Failed to evaluate '" + set.Expression + "': " + failureReason);
                                if (!_Wrapper.gdbSession.TryAssignValue(expr, set.Value, out failureReason))
                                    throw new TestStepException(step, "Failed to set '" + set.Expression + "' to " + set.Value + ": " + failureReason);
                                break;
                            }

                        case EmbeddedIntegrationTest.TestStep.CheckCondition cond:
                            {
                                string value = _Wrapper.gdbSession.EvaluateExpression(cond.Condition, -1, -1, false);
                                if (value == null)
                                    throw new TestStepException(step, "Failed to evaluate '" + cond.Condition + "'");
                                // Case-insensitive "false" fails, and "true" passes. Any other
                                // text is converted to a signed 32-bit integer and passes when it
                                // is nonzero: "5" passes, while "0" or text that cannot be
                                // converted fails.
                                if (value.ToLower() == "false")
                                    throw new TestStepException(step, "'" + cond.Condition + "' evaluated to 'false'");
                                else if (value.ToLower() != "true")
                                {
                                    var iv = ExpressionEvaluatorHelper.ChangeType(value, new CTypeParser.TypeDescriptor.IntegerType { IsSigned = true, Size = 4 }, 4) as ExpressionValue.Integral;
                                    if (iv == null)
                                        throw new TestStepException(step, "'" + cond.Condition + "' evaluated to '" + value + "' that cannot be converted to an integer");
                                    else if (iv.Value == 0)
                                        throw new TestStepException(step, "'" + cond.Condition + "' evaluated to 0");
                                }
                            }
                            break;

                        case EmbeddedIntegrationTest.TestStep.VerifyLocation verify:
                            {
                                if (verify.CallStackFunctions == null)
                                    throw new TestStepException(step, "VerifyLocation action does not contain any frames");
                                // Requests exactly as many frames as the step lists. Deeper frames
                                // are not compared.
                                var frames = _Wrapper.gdbSession.GetStackFrames(-1, false, false, verify.CallStackFunctions.Length, 0, default(CommandOptions2));
                                if (frames.Length < verify.CallStackFunctions.Length)
                                    throw new TestStepException(step, string.Format("Could only obtain {0} out of {1} frames", frames.Length, verify.CallStackFunctions.Length));
                                for (int i = 0; i < verify.CallStackFunctions.Length; i++)
                                {
                                    // Frame names are compared in order and must match exactly,
                                    // including case.
                                    if (verify.CallStackFunctions[i] != frames[i].FunctionName)
                                        throw new TestStepException(step, string.Format("Unexpected function for frame #{0}. Expected '{1}', got {2}", i, verify.CallStackFunctions[i], frames[i].FunctionName));
                                }
                            }
                            break;

                        case EmbeddedIntegrationTest.TestStep.CreateTimeLabel label:
                            {
                                if (_Chronometer == null)
                                    throw new TestStepException(label, "Cannot create a timing label for a project with no chronometer enabled. Please enable chronometer via VisualGDB Project Properties and disable Dynamic Analysis.");
                                // Stores the current tick count on the label, which later
                                // VerifyTimeLabel steps measure against.
                                label.Timestamp = _Chronometer.CurrentTicks;
                                timeLabels[label.LabelNumber] = label;
                            }
                            break;

                        case EmbeddedIntegrationTest.TestStep.VerifyTimeLabel verify:
                            {
                                if (_Chronometer == null)
                                    throw new TestStepException(verify, "Cannot validate timing for a project with no chronometer enabled. Please enable chronometer via VisualGDB Project Properties and disable Dynamic Analysis.");

                                EmbeddedIntegrationTest.TestStep.CreateTimeLabel label;

                                // Label number -1 measures from the stop before the most recent
                                // one, which is the time taken by the last resume. With fewer than
                                // two recorded stops, it measures from 0.
                                if (verify.LabelNumber == -1)
                                    label = new EmbeddedIntegrationTest.TestStep.CreateTimeLabel { LabelName = "previous step", Timestamp = _NextToLastTicks.GetValueOrDefault() };
                                else if (!timeLabels.TryGetValue(verify.LabelNumber, out label))
                                    throw new TestStepException(step, "Could not find a time label #" + verify.LabelNumber);

                                // Example: a label at 100 and a current count of 250 give 150
                                // cycles.
                                ulong ticksElapsed = _Chronometer.CurrentTicks - label.Timestamp;
                                string elapsedTime = string.Format("{0} cycles", ticksElapsed);
                                if (_Chronometer._CustomTicksFormatter != null)
                                    elapsedTime += " (" + _Chronometer._CustomTicksFormatter.FormatValue((long)ticksElapsed) + ")";

                                // A bound of 0 or less disables it. Both checks are strict, so
                                // with a minimum of 100 and a maximum of 200, values from 101 to
                                // 199 pass.
                                if (verify.MaxTicks > 0 && ticksElapsed >= verify.MaxTicks)
                                    throw new TestStepException(step, string.Format("Too much time elapsed since {0}: {1}; expected less than {2} cycles", label.LabelName, elapsedTime, verify.MaxTicks));
                                
                                if (verify.MinTicks > 0 && ticksElapsed <= verify.MinTicks)
                                    throw new TestStepException(step, string.Format("Too little time elapsed since {0}: {1}; expected more than {2} cycles", label.LabelName, elapsedTime, verify.MinTicks));

                                // For 150 cycles with both bounds set, this gives "150 cycles
                                // elapsed since start (100 <= 150 <= 200)", plus the custom
                                // formatted time when a formatter is set.
                                string message = elapsedTime;
                                message += " elapsed since " + label.LabelName;
                                if (verify.MaxTicks > 0 || verify.MinTicks > 0)
                                {
                                    message += " (";
                                    if (verify.MinTicks > 0)
                                        message += string.Format("{0} <= ", verify.MinTicks);
                                    message += string.Format("{0}", ticksElapsed);
                                    if (verify.MaxTicks > 0)
                                        message += string.Format(" <= {0}", verify.MaxTicks);

                                    message += ")";
                                }

                                stream.Write(new TestMessagePacket(TestMessageSeverity.tmsInfo, message + "\n"));
                            }
                            break;

                        default:
                            // A step type with no handler here fails the test instead of being
                            // skipped.
                            throw new TestStepException(step, "Unknown test step: " + step);
                    }
                    step.Status = TrackableTaskStatus.Succeeded;
                }
                catch
                {
                    step.Status = TrackableTaskStatus.Failed;
                    throw;
                }
            }
        }

        private void ExpectStopReasonForStep(EmbeddedIntegrationTest.TestStep.ResumeExecution step, ItemEventArgs stopInfo)
        {
            // A null stop means the wait ended without any stop being captured since the last
            // command.
            if (stopInfo == null)
                throw new TestStepException(step, "Unknown empty stop record");

            // Ticks shift before the checks, so a stop that fails them still counts for a later
            // VerifyTimeLabel -1.
            _NextToLastTicks = _LastTicks;
            _LastTicks = _Chronometer?.CurrentTicks;

            if (step.ExpectedBreakpoint != null)
            {
                if (stopInfo.Reason != GDBController.KnownStopReason.Breakpoint)
                    throw new TestStepException(step, string.Format("Unexpected stop reason: expected {0}, got {1}", nameof(GDBController.KnownStopReason.Breakpoint), stopInfo.Reason));

                // The breakpoint behind the stop is read from Extra; its Tag is an int only for
                // breakpoints that CreateBreakpoint made.
                object opaqueBreakpoint = (stopInfo.Extra as GdbSession2.BreakpointManager.Breakpoint2)?.Tag;
                if (opaqueBreakpoint is int bp)
                {
                    if (bp != step.ExpectedBreakpoint)
                        throw new TestStepException(step, string.Format("Stopped at an unexpected breakpoint: expected #{0}, got #{1}", step.ExpectedBreakpoint, bp));
                }
                else
                    throw new TestStepException(step, "Stopped on a breakpoint not created by test logic");
            }
            else if (stopInfo.Reason == GDBController.KnownStopReason.Breakpoint)
                throw new TestStepException(step, string.Format("Unexpected stop reason: {0}, expected any other reason", stopInfo.Reason));
        }

        private void DoStep(EmbeddedIntegrationTest.TestStep.ResumeExecution step)
        {
            string failureReason;
            bool ok;
            // Continue and the three step kinds map to the session's continue, StepInto, Next and
            // Finish. The stop itself is awaited by the caller, not here.
            switch (step.Type)
            {
                case ResumeExecutionType.Continue:
                    ok = _Wrapper.gdbSession.TryContinue(out failureReason);
                    break;
                case ResumeExecutionType.StepInto:
                    ok = _Wrapper.gdbSession.Step(GdbDebugger.StepKind.StepInto, -1, false, out failureReason);
                    break;
                case ResumeExecutionType.StepOver:
                    ok = _Wrapper.gdbSession.Step(GdbDebugger.StepKind.Next, -1, false, out failureReason);
                    break;
                case ResumeExecutionType.StepOut:
                    ok = _Wrapper.gdbSession.Step(GdbDebugger.StepKind.Finish, -1, false, out failureReason);
                    break;
                default:
                    throw new TestStepException(step, "Invalid step mode: " + step.Type);
            }

            if (!ok)
                throw new TestStepException(step, failureReason ?? "Failed to resume session");
        }

        private FileAndLine GetTaggedLocationFile(EmbeddedIntegrationTest.TestStep step, string relativeFilePath, string tagName)
        {
            // Example: a test directory of tests and a relative path of ../src/main.c resolve to
            // the absolute path of src/main.c.
            string fullPath = Path.GetFullPath(Path.Combine(_BaseTestDir, relativeFilePath));
            FileAndLine tl = tagIndex.TryLookupTag(fullPath, tagName);
            // A null File from the index means the tag was not found in that file.
            if (tl.File == null)
                throw new TestStepException(step, "Could not find test tag " + tagName + " in " + fullPath);
            // Only the line is taken from the index. The file is the resolved path with build
            // variables expanded.
            tl = new FileAndLine(Workspace.BuildEnv.ExpandVariables(fullPath), tl.Line);
            return tl;
        }

        private GdbSession2.BreakpointManager.Breakpoint2 CreateBreakpoint(EmbeddedIntegrationTest.TestStep.CreateBreakpoint step)
        {
            var request = step.BreakpointRequest;
            switch (request)
            {
                case EmbeddedIntegrationTest.BreakpointRequest.Function f:
                    return _Wrapper.gdbSession.Options.SetBreakpointByLocation(f.Name, false) ?? throw new TestStepException(step, "Failed to create a breakpoint at '" + f.Name + "'");
                case EmbeddedIntegrationTest.BreakpointRequest.CodeTag tag:
                    FileAndLine startFile = GetTaggedLocationFile(step, tag.RelativeFilePath, tag.Name);
                    return _Wrapper.gdbSession.Options.SetBreakpoint(startFile.File, startFile.Line + 1, null, true, false) ?? throw new TestStepException(step, "Failed to create a breakpoint for tag '" + tag.Name + "'");
                default:
                    throw new TestStepException(step, "Invalid breakpoint request");
            }
        }

        public void Dispose()
        {
            // Deletes every breakpoint the test still holds, whether the test passed or failed,
            // because the executor is disposed in a using block.
            foreach (var bp in _KeptBreakpoints)
                _Wrapper.gdbSession.Options.DeleteBreakpoint(bp.Value);
        }
    }
}
