/*
 * Represents a test host process and turns the description it sends over a named pipe into a debug
 * session. A nested OutputReader runs a pipe server named after the main executable, reads a
 * zero-terminated message from a connection and signals waiters. WaitForTestInfo and BeginSession
 * poll or wait on it, and CreateTestSession launches a session from the parsed result. Close is
 * coordinated with the reader: the real base Close is deferred until a message or an error has
 * arrived, and the reader completes it on the UI thread.
 */
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDB;
using MeldeTia.Tools;
using VisualGDBProjectHelpers;

partial class TestHostSession : DebugHostBase, ITestHost
{
    readonly OutputReader m_Waiter;
    readonly string m_Title;
    /// <summary>
    /// When true, BeginSession skips its quick 100 ms check and always waits in the background.
    /// </summary>
    readonly bool m_SendTestEXE;
    /// <summary>
    /// The test host's shared memory block, where the name of the reporting pipe is left for it.
    /// </summary>
    SharedMemoryBlock m_Pipe;

    /// <summary>
    /// The error that stopped the test host from reporting; WaitForTestInfo throws it.
    /// </summary>
    Exception LaunchException { get; set; }

    public TestHostSession(HostContext rdp, Process process, string mainEXE, bool sendTestEXE = false) : base(rdp)
    {
        m_Waiter = new OutputReader(mainEXE);
        m_Title = "Test host";
        m_HostDescriptor = new ProcessIdentity(m_Title, process.Id);
        m_SendTestEXE = sendTestEXE;
        if (sendTestEXE)
        {
            m_Pipe = SharedMemory.CreateForProcess(process.Id);
            // The name is written as ASCII with a terminating zero at offset 0; the
            // null-conditional call skips the write when no block was returned.
            m_Pipe?.WriteData(0, Encoding.ASCII.GetBytes(mainEXE + "\0"), 0, -1);
        }
    }

    public TestHostInfo WaitForTestInfo(int WaitMilliseconds)
    {
        // A failure recorded by the reader takes precedence over any result, so callers see the
        // exception instead of a null result.
        if (LaunchException != null)
            throw LaunchException;

        return m_Waiter.WaitForResult(WaitMilliseconds);
    }

    public override int Detach()
    {
        // Overwrites the whole block with zeros, clearing the name written in the constructor,
        // before disposing it; write errors are ignored so detaching still proceeds.
        try { m_Pipe?.WriteData(0, new byte[m_Pipe?.LengthInBytes ?? 0], 0, -1);} catch { }
        m_Pipe?.Dispose();
        m_Pipe = null;

        return base.Detach();
    }

    protected override string HostName => m_Title;

    public override void Close()
    {
        // Release either runs the base Close now, when a message or an error has already arrived,
        // or records this session so the reader runs it later.
        m_Waiter.Release(this);
    }

    private void RememberLaunch()
    {
        // Reached only through OutputReader.Release, after the pipe server has been disposed.
        base.Close();
    }

    private class OutputReader
    {
        public string Output { get; private set; }
        public PipeConnection Stream { get; private set; }

        /// <summary>
        /// Set once the message has been read or reading has failed, waking WaitForResult.
        /// </summary>
        private ManualResetEvent EventToWaitFor;
        private string m_ResultingCommand;
        /// <summary>
        /// Session whose Close was deferred because nothing had been received yet.
        /// </summary>
        private TestHostSession m_ProcessToSnap;
        private PipeServer m_ResultingProcessReader;

        public OutputReader(string testHost)
        {
            EventToWaitFor = new ManualResetEvent(false);
            // The server hands each connection to SynchronouslyProcessMessage; OwnsClientStream is
            // false, and the connection is kept in Stream for the test session.
            m_ResultingProcessReader = new PipeServer(testHost, SynchronouslyProcessMessage, false) { OwnsClientStream = false };
        }

        void ServiceMessageSynchronously(PipeConnection source)
        {
            try
            {
                List<byte> pendingBytes = new List<byte>();
                byte[] fragment = new byte[1024];
                string resultingCommand;
                // Reads 1 KB fragments until the client returns 0 bytes or a zero byte arrives,
                // then drops everything from the first zero on; for example, the bytes "ab\0cd"
                // leave "ab".
                for (; ; )
                {
                    int numRead = source.Read(fragment, fragment.Length);
                    if (numRead == 0)
                        break;
                    pendingBytes.AddRange(fragment.Take(numRead));
                    int pos = pendingBytes.IndexOf(0);
                    if (pos != -1)
                    {
                        pendingBytes.RemoveRange(pos, pendingBytes.Count - pos);
                        break;
                    }
                }

                resultingCommand = Encoding.UTF8.GetString(pendingBytes.ToArray(), 0, pendingBytes.Count);

                Stream = source;
                m_ResultingCommand = resultingCommand;
            }
            catch (Exception ex)
            {
                // Errors go to the UI thread: the deferred session, if any, gets the exception and
                // is released, and the set LaunchException makes Release complete its close.
                AppHost.Invoke(() =>
                {
                    try
                    {
                        if (m_ProcessToSnap != null)
                        {
                            m_ProcessToSnap.LaunchException = ex;
                            Release(m_ProcessToSnap);
                        }
                    }
                    catch { }
                });
                return;
            }
            finally
            {
                // Waiters are woken on both success and failure.
                EventToWaitFor.Set();
            }

            // On success, a close deferred while waiting is completed on the UI thread.
            AppHost.Invoke(() => SnapTestProcess());
        }

        public void Release(TestHostSession targetProcess)
        {
            // Defers when nothing has been received and the stored session has no error. For
            // example, Close before the message stores the session, and the later SnapTestProcess
            // call passes this check because m_ResultingCommand is now set.
            if (m_ResultingCommand == null && m_ProcessToSnap?.LaunchException == null)
            {
                m_ProcessToSnap = targetProcess;
                return;
            }

            try
            {
                m_ResultingProcessReader.Dispose();
            }
            catch { }

            m_ProcessToSnap = null;
            targetProcess.RememberLaunch();
        }

        public TestHostInfo WaitForResult(int zeroOrMaxValueToWaitOrMillisecondsToWait)
        {
            if (m_ResultingCommand == null)
            {
                // Zero or negative means no wait, and the current state is returned at once.
                if (zeroOrMaxValueToWaitOrMillisecondsToWait > 0)
                    EventToWaitFor.WaitOne(zeroOrMaxValueToWaitOrMillisecondsToWait);
            }

            if (m_ResultingCommand == null)
                return null;

            // The message is split on line feeds into a trimmed first line and the remaining
            // trimmed lines; for example, "x\ny\nz" gives "x" and ["y", "z"].
            var tokens = m_ResultingCommand.Split('\n');
            return new TestHostInfo(Stream, tokens[0].Trim(), tokens.Skip(1).Select(x => x.Trim()).ToArray());
        }

        private void SynchronouslyProcessMessage(PipeConnection connection)
        {
            ServiceMessageSynchronously(connection);
        }

        void SnapTestProcess()
        {
            try
            {
                if (m_ProcessToSnap != null)
                    Release(m_ProcessToSnap);
            }
            catch { };
        }
    }

    /// <summary>
    /// Read from the global settings on each use, in milliseconds.
    /// </summary>
    private int TestProcessSetupTimeout => AppHost.ActionRunner.Settings.Common.Test.TestProcessSetupTimeout;

    public void BeginSession(ISessionCallback callback)
    {
        // With no test EXE to send, the host may already have reported, so a 100 ms check can
        // answer synchronously.
        var test = m_SendTestEXE ? null : WaitForTestInfo(100);
        if(test != null)
        {
            callback(CreateTestSession(test), null);
            return;
        }

        // Otherwise the wait runs as a background task, and the completer builds the session; a
        // wait failure or a creation failure is passed to the callback with a null session.
        AppHost.GUIService.Invoker.RunBackgroundTaskWithInvokedCompleter<TestHostInfo>(ctx => 
        WaitForTestInfo(TestProcessSetupTimeout), (ctx, testInfo, ex) =>
        {
            DebugSessionWrapper session = null;
            try
            {
                if (ex == null)
                    session = CreateTestSession(testInfo) ?? throw new Exception("Failed to instantiate test session");
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (ex != null)
                callback(null, ex);
            else
                callback(session, null);
        }, null);
    }

    DebugSessionWrapper CreateTestSession(TestHostInfo testInfo)
    {
        // A null result means the wait timed out; integer division shows the timeout in whole
        // seconds, so 15000 ms gives 15.
        if (testInfo == null)
            throw new Exception(
                $"The test host process did not communicate to the debugger within {TestProcessSetupTimeout / 1000} seconds.\r\n" + 
                $"Consider increasing the test process setup timeout via settings.");

        // The session launches from the host-supplied launch options and cooked settings file,
        // with the TestHostInfo attached as the test command.
        var launchOptions = new SessionLaunchContext(testInfo.LaunchOptions) { MainSettingsFile = new ProjectSettingsFileInfo(testInfo.CookedSettingsFile), TestCommand = testInfo };
        return DebugSessionWrapper.Launch(launchOptions);
    }
}
