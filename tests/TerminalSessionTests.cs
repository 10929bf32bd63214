/*
 * Attaches a TerminalSession to a fake program and drives it through the listener the session
 * registers on that program. Each call from the test stands for output or an exit. The test checks
 * that output lands in the session's text and line buffer. It also checks that the reported exit
 * gives the exit code and unregisters the listener, and that Detach stops a program attached with
 * terminateOnDetach and reports null.
 */
using System;
using System.Collections.Generic;
using GardaTec.Terminal;
using Xunit;

public class TerminalSessionTests
{
    /// <summary>
    /// Records the listeners the session registers and whether TerminateProgram was called.
    /// SendBreak and SendText do nothing.
    /// </summary>
    class Program : CommandArgs2
    {
        public readonly List<ITestSession> Listeners = new List<ITestSession>();
        public bool IsRunning { get; set; } = true;
        public string AllText { get; set; } = "";
        public bool Terminated;
        public void TerminateProgram() { Terminated = true; IsRunning = false; }
        public bool SendBreak() => false;
        public void SendText(string text) { }
        public void AddListener(ITestSession listener) => Listeners.Add(listener);
        public void RemoveListener(ITestSession listener) => Listeners.Remove(listener);
        public void Dispose() { }
    }

    [Fact]
    public void TerminalShowsTheProgramsOutputAndReportsItsExit()
    {
        var session = new TerminalSession();
        // -1 is a starting value that neither the exit code 1 nor the null from a detach can
        // produce, so each change can be seen.
        int? exitCode = -1;
        session.OnExitOrDetach += code => exitCode = code;

        var program = new Program { AllText = "stub started\n" };
        session.AttachToProgram(program, false, null);
        // The listeners are copied to an array first, because a listener may remove itself from
        // the list during a call.
        foreach (var listener in program.Listeners.ToArray())
            listener.LogMessage(program, "Listening on port 3333\n");
        Assert.Equal("stub started\nListening on port 3333\n", session.AllText);
        // Two newline-terminated lines give three buffer lines, the last one empty.
        Assert.Equal(3, session.Buffer.NumberOfLines);
        Assert.NotEqual(default(DateTime), session.GetLineReceiveTime(1));
        Assert.Equal(-1, exitCode);

        // The end of the program is reported with its code, and the session lets it go.
        program.Listeners[0].OnTimeoutChanged(program, 1);
        Assert.Equal(1, exitCode);
        Assert.Empty(program.Listeners);
        Assert.False(session.IsAttached);

        // Detaching from a program attached with terminateOnDetach stops it; null stands for a detach.
        var second = new Program();
        // The third argument is the text that the session appends, followed by a newline, to
        // AllText, as checked below.
        session.AttachToProgram(second, true, "second run");
        session.Detach();
        Assert.True(second.Terminated);
        Assert.Null(exitCode);
        Assert.EndsWith("second run" + Environment.NewLine, session.AllText);
    }
}
