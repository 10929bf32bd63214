/*
 * Runs tests for the Visual Studio test platform. For each test source it opens a TestContainer
 * and discovers its tests, then either selects tests locally and streams results from the
 * container, or sends the selection over a named pipe and reads the results back from that pipe.
 * Both RunTests overloads build TestSet lists and pass them to DoRunTests. DoRunTests first takes
 * a pipe name from a per-process shared memory block or from an environment variable, then runs
 * each source in turn. ReportTestResults turns protocol packets into RecordStart, RecordResult and
 * RecordEnd calls until the stream ends. Cancel sets an event that is checked before each source
 * and each packet, and stops the container held in _CurrentContext.
 */
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.TestEngine;

namespace VisualGDBTestExtensionShared
{
    /// <summary>
    /// The URI identifies this executor to the test platform, and the MEF Export lets the platform
    /// find it as an ITestExecutor.
    /// </summary>
    [ExtensionUri("executor://VisualGDB/TestRunner")]
    [Export(typeof(ITestExecutor))]
    public class VisualGDBTestExecutor : ITestExecutor
    {
        /// <summary>
        /// Set by Cancel and never reset in this class, so after a cancel every later run on this
        /// instance returns before starting any source.
        /// </summary>
        ManualResetEvent _CancelEvent = new ManualResetEvent(false);
        /// <summary>
        /// Holds the container for the source being run. It is still set after that container has
        /// been disposed, which is why Cancel swallows any exception from StopIfRunning.
        /// </summary>
        TestContainer _CurrentContext;
        /// <summary>
        /// When non-null, each source sends its selection over this pipe and reads its results back
        /// from it, instead of reading the container's own streaming pipe.
        /// </summary>
        PipeConnection _RemoteCommunicationPipe;
        /// <summary>
        /// Set once a source has used the current pipe. While it is set, later sources are recorded
        /// as skipped, until DoRunTests opens a new pipe from a shared-memory name and clears it.
        /// </summary>
        bool _RemoteTestsStarted;
        /// <summary>
        /// Pipe ID read from an environment variable at construction. DoRunTests uses it only when
        /// shared memory provides no pipe name and no pipe is open yet.
        /// </summary>
        System.String _PermanentPipeID;
        private readonly bool _ExtraVerboseDiagnosticLogging;

        public VisualGDBTestExecutor()
        {
            // Null when the variable is not set; DoRunTests treats both null and empty as "no
            // permanent pipe".
            _PermanentPipeID = Environment.GetEnvironmentVariable("VISUALGDB_TEST_REPORTING_PIPE_ID");

            object value;
            using (var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings"))
                value = key?.GetValue("ExtraVerboseTestExecutorLogging");
            // Only a DWORD (boxed int) greater than zero enables verbose logging; a string value,
            // zero or a missing value leaves it off.
            if(value is int && (int)value > 0)
                _ExtraVerboseDiagnosticLogging = true;
        }

        /// <summary>
        /// One test source plus the tests picked from it. A null Tests dictionary means every
        /// discovered test in that source is run.
        /// </summary>
        struct TestSet
        {
            public string Source;
            public Dictionary<string, TestCase> Tests;
        }
        public void Cancel()
        {
            // Set before stopping the container so that loops which notice the stop see the cancel
            // flag and return instead of going on.
            _CancelEvent.Set();
            try
            {
                _CurrentContext?.StopIfRunning();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends only when registry-enabled verbose logging is on; a null string becomes a
        /// placeholder message.
        /// </summary>
        private void LogVerboseIfEnabled(IFrameworkHandle handle, string str)
        {
            if(_ExtraVerboseDiagnosticLogging)
                handle.SendMessage(TestMessageLevel.Informational, str ?? "(empty diagnostic message)");
        }

        public void RunTests(IEnumerable<string> sources, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            LogVerboseIfEnabled(frameworkHandle, "RunTests() - entry");
            try
            {
                // Tests stays null in each set, which later selects every discovered test and
                // builds TestCase objects from discovery data.
                TestSet[] Tests = sources.Select(s => new TestSet { Source = s }).ToArray(); //All tests from each source

                DoRunTests(Tests, runContext, frameworkHandle);
                LogVerboseIfEnabled(frameworkHandle, "RunTests() - normal exit");
            }
            catch (Exception ex)
            {
                // Reports the failure through the handle, then rethrows so the platform also sees
                // the run fail.
                ReportException(frameworkHandle, ex);
                throw;
            }
        }

        public void RunTests(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            try
            {
                List<TestSet> sets = new List<TestSet>();
                // GroupBy keeps the order in which each source first appears, so sources run in
                // that order.
                foreach (var group in tests.GroupBy(t => t.Source))
                {
                    // Keyed by FullyQualifiedName, which must match CallFrame.TestID for
                    // selection and start lookup to work; a duplicate name overrides the earlier
                    // case.
                    sets.Add(new TestSet { Source = group.Key, Tests = group.ToOverridingDictionary(t => t.FullyQualifiedName) });
                }
                DoRunTests(sets, runContext, frameworkHandle);
            }
            catch (Exception ex)
            {
                ReportException(frameworkHandle, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends the short message as an error, then each line of the full exception text,
        /// including its stack, as informational. Trim removes the '\r' left over from splitting
        /// "\r\n" text on '\n'.
        /// </summary>
        static void ReportException(IFrameworkHandle frameworkHandle, Exception ex)
        {
            frameworkHandle.SendMessage(TestMessageLevel.Error, ex.Message);
            foreach (var str in ex.ToString().Split('\n'))
                frameworkHandle.SendMessage(TestMessageLevel.Informational, str.Trim());
        }

        private void DoRunTests(IEnumerable<TestSet> sets, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            string pipeName = null;
            // Looks for a shared memory block tied to this process ID; if there is none, pipeName
            // stays null and the environment pipe ID is used instead.
            using (SharedMemoryBlock sharedMemory = SharedMemory.OpenForProcess(Process.GetCurrentProcess().Id))
            {
                if (sharedMemory != null)
                {
                    byte[] data = sharedMemory.ReadData(0, sharedMemory.LengthInBytes);
                    if (data != null)
                        pipeName = System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0').Trim().NullIfEmpty();
                    // Overwrites the block with zeros after reading, so a later DoRunTests call in
                    // this process does not reopen the same pipe name.
                    sharedMemory.WriteData(0, new byte[sharedMemory.LengthInBytes], 0, -1);
                }
            }

            //If the test container has specified a pipe name, we bypass the file->VSTestHost communication for the first executed container
            if (pipeName != null)
            {
                // A new name replaces any earlier pipe. The started flag is cleared so the new
                // pipe can take one source.
                _RemoteCommunicationPipe?.Dispose();
                _RemoteCommunicationPipe = PipeConnector.OpenClientPipe(pipeName, FileAccess.ReadWrite, 1000);
                _RemoteTestsStarted = false;
            }
            else if (!string.IsNullOrEmpty(_PermanentPipeID) && _RemoteCommunicationPipe == null)
                _RemoteCommunicationPipe = PipeConnector.OpenClientPipe(_PermanentPipeID, FileAccess.ReadWrite, 1000);


            // Sources run one after another; each one checks for a cancel before it starts.
            foreach (var set in sets)
                RunTestsInSource(set.Source, set.Tests, runContext, frameworkHandle);
        }

        void RunTestsInSource(string source, Dictionary<string, TestCase> selectedTests, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            if (_CancelEvent.WaitOne(0))
                return;

            if (_RemoteCommunicationPipe != null)
            {
                // Only the first source after a pipe is opened goes through it.
                if (_RemoteTestsStarted)
                {
                    frameworkHandle.SendMessage(TestMessageLevel.Warning, $"Only one test project can be debugged at the same time. Skipping tests from {source}...");
                    if (selectedTests != null)
                        foreach (var t in selectedTests.Values.Where(t => t.Source.ToLower() == source.ToLower()))
                            frameworkHandle.RecordResult(new TestResult(t) { Outcome = TestOutcome.Skipped });
                    return;
                }
                _RemoteTestsStarted = true;
            }

            using (TestRunScope scope = new TestRunScope(frameworkHandle))
            {
                frameworkHandle.SendMessage(TestMessageLevel.Informational, $"Running tests from {source}...");

                LogVerboseIfEnabled(frameworkHandle, $"Initializing test container from {source}...");

                // The container is disposed at the end of this block, but _CurrentContext keeps
                // pointing at it until the next source replaces it.
                using (TestContainer cont = TestContainer.CreateForTestContainer(source, null, null, null))
                {
                    if(_ExtraVerboseDiagnosticLogging)
                        cont.SetLogCallback(line => {if (!string.IsNullOrEmpty(line)) frameworkHandle.SendMessage(TestMessageLevel.Informational, line);});

                    _CurrentContext = cont;
                    LogVerboseIfEnabled(frameworkHandle, "Discovering tests...");
                    // The discovered list is needed on both paths: it matches start packets to
                    // tests and finds tests that never started.
                    var tests = cont.DiscoverTests();
                    LogVerboseIfEnabled(frameworkHandle, $"Discovered {tests?.Count} tests.");
                    if (_RemoteCommunicationPipe != null)
                    {
                        LogVerboseIfEnabled(frameworkHandle, $"Remote communication pipe present.");

                        //We don't need to invoke cont.SelectTestsForExecution() because that call happens on the remote side.
                        StringBuilder sb = new StringBuilder();
                        // Request format: the source on the first line, then "*" for all tests or
                        // one test ID per line. It is sent as UTF-8 followed by a single zero byte
                        // as a terminator.
                        sb.AppendLine(source);
                        if (selectedTests == null)
                            sb.Append('*');
                        else
                            foreach (string id in selectedTests.Keys)
                                sb.AppendLine(id);
                        byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString()).Concat(new byte[1]).ToArray();
                        _RemoteCommunicationPipe.Write(bytes, bytes.Length);

                        // Results come back over the same pipe. The adapter is not disposed here,
                        // so the pipe stays open on the instance.
                        ReportTestResults(source, cont, new PipeStreamAdapter(_RemoteCommunicationPipe), selectedTests, tests, frameworkHandle);
                    }
                    else
                    {
                        LogVerboseIfEnabled(frameworkHandle, $"Remote communication pipe absent.");

                        // Local runs select by TestID, which must equal the dictionary keys
                        // (FullyQualifiedName) for a selected test to run.
                        if (selectedTests == null)
                            cont.SelectTestsForExecution(t => true);
                        else
                            cont.SelectTestsForExecution(t => selectedTests.ContainsKey(t.TestID));

                        LogVerboseIfEnabled(frameworkHandle, "Starting test result streaming....");

                        // The streaming pipe is disposed once all results have been read, and only
                        // then is the coverage report built.
                        using (VisualGDB.TestEngine.TestReportingProtocolReader.IBasicStream stream = cont.OpenStreamingPipe(null))
                            ReportTestResults(source, cont, stream, selectedTests, tests, frameworkHandle);

                        LogVerboseIfEnabled(frameworkHandle, "Building coverage report (if enabled via settings)....");
                        cont.BuildCoverageReport();
                    }
                }
            }

        }

        /// <summary>
        /// Reads packets in order and reports one test at a time: result and currentTest are set
        /// from a start packet until its end packet. Outcome begins each test as Passed and can
        /// only rise from there, and failureDetails collects failure objects. Returns when the
        /// stream ends or a cancel is seen. An unexpected start throws, which ends the run through
        /// RunTests.
        /// </summary>
        private void ReportTestResults(string testContainer, TestContainer ctx, TestReportingProtocolReader.IBasicStream stream, Dictionary<string, TestCase> selectedTests, List<CallFrame> tests, IFrameworkHandle frameworkHandle)
        {
            LogVerboseIfEnabled(frameworkHandle, $"ReportTestResults({testContainer})");
            CallFrame currentTest = default(CallFrame);
            TestResult result = null;
            // This starting value is never reported, because each start packet resets it to
            // Passed.
            TestReportingProtocolReader.TestOutcome outcome = TestReportingProtocolReader.TestOutcome.Failed;
            List<TestReportingProtocolReader.TestFailedPacket.TestObject> failureDetails = null;

            // Every discovered test that is selected (all of them when selectedTests is null).
            // Each test is removed when it completes, so whatever is left at end of stream never
            // started. EnsureNotNull makes a null discovery list an empty set.
            HashSet<CallFrame> queuedTests = tests.EnsureNotNull().Where(t => selectedTests?.ContainsKey(t.TestID) ?? true).ToHashSet();

            TestReportingProtocolReader reader = new TestReportingProtocolReader();
            while (true)
            {
                LogVerboseIfEnabled(frameworkHandle, "Waiting for test packet...");
                // A cancel returns at once, without recording a result for a test that is still
                // open.
                if (_CancelEvent.WaitOne(0))
                    return;

                // A null packet means the stream has ended.
                var pkt = reader.ReadPacket(stream);

                if (pkt == null)
                {
                    // A test that started but never sent an end packet is still completed and
                    // reported as failed.
                    if (result != null)
                    {
                        queuedTests.Remove(currentTest);
                        ReportTestCompletion(frameworkHandle, TestReportingProtocolReader.TestOutcome.Failed, failureDetails, currentTest, result);
                        currentTest = default(CallFrame);
                        result = null;
                    }
                    if (queuedTests.Count > 0)
                    {
                        frameworkHandle.SendMessage(TestMessageLevel.Warning, $"{queuedTests.Count} tests queued for execution were never started.");
                        try
                        {
                            // Comparing with true treats a null ctx (a null bool?) as "not saved".
                            // Any failure while saving is only logged, so the missing tests are
                            // still recorded below.
                            if (ctx?.DumpRunningSessionToFile(testContainer + ".incomplete") == true)
                                frameworkHandle.SendMessage(TestMessageLevel.Warning, $"Details saved to {testContainer}.incomplete");
                        }
                        catch (Exception ex)
                        {
                            frameworkHandle.SendMessage(TestMessageLevel.Error, $"Failed to dump run state: {ex.ToString()}");
                        }
                        foreach (var missing in queuedTests)
                        {
                            // Builds each TestCase from discovery data rather than the selection
                            // dictionary, so tests from run-all runs are also reported as Skipped.
                            frameworkHandle.RecordResult(new TestResult(TestTestDiscoverer.VisualGDBTestDiscoverer.BuildTestCase(testContainer, ctx, missing)) { Outcome = TestOutcome.Skipped });
                        }
                    }
                    LogVerboseIfEnabled(frameworkHandle, "Got null packet. Ending session.");
                    return;
                }

                LogVerboseIfEnabled(frameworkHandle, $"Got {pkt.GetType()}");
                if (pkt is TestReportingProtocolReader.TestStartingPacket spkt)
                {
                    LogVerboseIfEnabled(frameworkHandle, $"Processing test start packet...");
                    // Matches by ID and address first, falling back to the name; a default
                    // test with a null TestID means nothing matched.
                    CallFrame testCase = tests.FirstOrDefault(t => t.Matches(spkt.TestID, spkt.ReferenceAddress) || t.TestID == spkt.TestName);
                    if (testCase.TestID == null)
                        throw new Exception($"Started unexpected test: {spkt}");

                    // Picks the TestCase to report: with a selection it must be one of the
                    // selected cases, otherwise the run stops with an exception; with no selection
                    // one is built from discovery data.
                    TestCase tc;
                    if (selectedTests != null)
                    {
                        if (!selectedTests.TryGetValue(testCase.TestID, out tc))
                            throw new Exception($"Started unexpected test: {testCase.TestID}");
                    }
                    else
                        tc = TestTestDiscoverer.VisualGDBTestDiscoverer.BuildTestCase(testContainer, ctx, testCase);

                    LogVerboseIfEnabled(frameworkHandle, $"Reporting test start: {tc.Id.ToString()}");
                    frameworkHandle.RecordStart(tc);
                    // A start while another test is still open replaces result and currentTest, so
                    // the earlier test gets no RecordResult from this method.
                    result = new TestResult(tc);
                    result.StartTime = DateTime.Now;
                    currentTest = testCase;
                    outcome = TestReportingProtocolReader.TestOutcome.Passed;
                    failureDetails = null;
                }

                if (pkt is TestReportingProtocolReader.TestMessagePacket msgpkt)
                {
                    LogVerboseIfEnabled(frameworkHandle, $"Processing a test message packet");
                    TestReportingProtocolReader.TestOutcome msgOutcome;
                    TestMessageLevel level;
                    // Normal messages map to Passed and Informational, Warning to Skipped and
                    // Warning, and every other severity to Failed and Error.
                    switch (msgpkt.Severity)
                    {
                        case TestReportingProtocolReader.TestMessageSeverity.Normal:
                            msgOutcome = TestReportingProtocolReader.TestOutcome.Passed;
                            level = TestMessageLevel.Informational;
                            break;
                        case TestReportingProtocolReader.TestMessageSeverity.Warning:
                            msgOutcome = TestReportingProtocolReader.TestOutcome.Skipped;
                            level = TestMessageLevel.Warning;
                            break;
                        default:
                            msgOutcome = TestReportingProtocolReader.TestOutcome.Failed;
                            level = TestMessageLevel.Error;
                            break;
                    }
                    // Uses the enum's numeric order, so a later message with a lower outcome
                    // cannot undo an earlier, higher one within the same test.
                    if(msgOutcome> outcome)
                        outcome= msgOutcome;


                    try
                    {
                        string text = msgpkt.Message ?? "";
                        string strippedMessage = text.Trim();
                        // Messages that arrive outside any test are still sent to the log but are
                        // not attached to a result. Whitespace-only messages are attached but not
                        // logged.
                        if (result != null)
                            result.Messages.Add(new TestResultMessage(TestResultMessage.StandardOutCategory, text));
                        if (!string.IsNullOrEmpty(strippedMessage))
                            frameworkHandle.SendMessage(level, text);
                    }
                    catch (Exception ex)
                    {
                        frameworkHandle.SendMessage(level, $"Failed to forward the message to the test engine: {ex.Message}");
                        if (_ExtraVerboseDiagnosticLogging)
                            LogVerboseIfEnabled(frameworkHandle, $"Original message bytes: {string.Join(" ", msgpkt.Message.Select(ch => string.Format("{0:X2}", (int)ch)).ToArray())}");
                    }

                    LogVerboseIfEnabled(frameworkHandle, $"Finished processing test message");
                }

                // Failure objects from several packets collect in one list; having any at all
                // makes the test Failed at completion, whatever the message outcome.
                if (pkt is TestReportingProtocolReader.TestFailedPacket fpkt)
                {
                    if (failureDetails == null)
                        failureDetails = new List<TestReportingProtocolReader.TestFailedPacket.TestObject>();
                    failureDetails.AddRange(fpkt.Objects);
                }
                else if (pkt is TestReportingProtocolReader.TestEndedPacket)
                {
                    // An end packet with no open test is ignored.
                    if (result != null)
                    {
                        queuedTests.Remove(currentTest);
                        ReportTestCompletion(frameworkHandle, outcome, failureDetails, currentTest, result);
                        currentTest = default(CallFrame);
                        result = null;
                    }
                }
                LogVerboseIfEnabled(frameworkHandle, $"Finished processing {pkt.GetType()}");
            }
        }

        /// <summary>
        /// Finishes one result. Any failure details force Failed. Passed and Skipped both become a
        /// platform Passed, and any other outcome becomes Failed, so a test that only logged
        /// warnings is reported as passing.
        /// </summary>
        private void ReportTestCompletion(IFrameworkHandle frameworkHandle, TestReportingProtocolReader.TestOutcome outcome, List<TestReportingProtocolReader.TestFailedPacket.TestObject> failureDetails, CallFrame currentTest, TestResult result)
        {
            LogVerboseIfEnabled(frameworkHandle, $"ReportTestCompletion({currentTest.TestID} => {outcome})");

            if (failureDetails != null)
                outcome = TestReportingProtocolReader.TestOutcome.Failed;
            switch (outcome)
            {
                case TestReportingProtocolReader.TestOutcome.Passed:
                case TestReportingProtocolReader.TestOutcome.Skipped:
                    result.Outcome = TestOutcome.Passed;
                    break;
                default:
                    result.Outcome = TestOutcome.Failed;
                    break;
            }

            result.EndTime = DateTime.Now;
            // Duration runs from when the start packet was processed to now, measured on this
            // process's clock.
            result.Duration = result.EndTime - result.StartTime;
            if (failureDetails != null)
            {
                StringBuilder sbErrorSummary = new StringBuilder();
                TestReportingProtocolReader.TestFailedPacket.TestObject.CodeLocation location = null;
                TestReportingProtocolReader.TestFailedPacket.TestObject.CallStack stack = null;
                // Summaries and details are joined in the order they arrived; only the first code
                // location and the first call stack are kept.
                foreach (var failure in failureDetails)
                {
                    if (failure is TestReportingProtocolReader.TestFailedPacket.TestObject.ErrorSummary || failure is TestReportingProtocolReader.TestFailedPacket.TestObject.ErrorDetails)
                        sbErrorSummary.AppendLine(failure.ToString());
                    else if (failure is TestReportingProtocolReader.TestFailedPacket.TestObject.CodeLocation && location == null)
                        location = (TestReportingProtocolReader.TestFailedPacket.TestObject.CodeLocation)failure;
                    else if (failure is TestReportingProtocolReader.TestFailedPacket.TestObject.CallStack && stack == null)
                        stack = (TestReportingProtocolReader.TestFailedPacket.TestObject.CallStack)failure;
                }

                if (sbErrorSummary.Length > 0)
                    result.ErrorMessage = sbErrorSummary.ToString();
                // A lone code location becomes a one-frame stack, so it still shows up as a stack
                // trace.
                if (stack == null && location != null)
                    stack = new TestReportingProtocolReader.TestFailedPacket.TestObject.CallStack(new[] { location });
                if (stack != null)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var f in stack.Frames)
                        sb.AppendLine($"at {f.Function} in {f.File}:" + $"line {f.Line}");
                    result.ErrorStackTrace = sb.ToString();
                }
            }
            LogVerboseIfEnabled(frameworkHandle, $"Reporting test end: {result.TestCase.Id} => {result.Outcome}");
            // The result is recorded before RecordEnd, to close the RecordStart made at the test's
            // start packet.
            frameworkHandle.RecordResult(result);
            frameworkHandle.RecordEnd(result.TestCase, result.Outcome);
            LogVerboseIfEnabled(frameworkHandle, $"Finished reporting test end");
        }
        /// <summary>
        /// Lets the protocol reader read from a PipeConnection. Dispose closes the pipe, so the
        /// adapter must not be disposed while the pipe is to be kept.
        /// </summary>
        private class PipeStreamAdapter : VisualGDB.TestEngine.TestReportingProtocolReader.IBasicStream, IDisposable
        {
            private PipeConnection _Pipe;
            public PipeStreamAdapter(PipeConnection pipe)
            {
                _Pipe = pipe;
            }
            public void Dispose()
            {
                _Pipe.Dispose();
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // Only offset zero is supported, so any caller must read into the start of its
                // buffer.
                if (offset != 0)
                    throw new NotImplementedException();
                // Returns the byte count reported by the pipe read.
                return _Pipe.Read(buffer, count);
            }
        }

    }
}
