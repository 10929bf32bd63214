/*
 * Starts a real gdb in MI mode behind a RecordingChannel and waits for its start-up output to go
 * quiet. It then feeds the session a console line carrying a yes/no question, as if gdb had
 * printed it. A GDBTimeoutContext for a stalled -exec-run sees that question as its modal prompt.
 * Ping must answer it with y through the channel and clear the prompt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB.Common_GUI.WPF;
using Xunit;

public class GDBTimeoutTests
{
    /// <summary>
    /// Passes the session's lines to gdb and keeps them.
    /// </summary>
    class RecordingChannel : CommandChannel
    {
        readonly RunOptions _Gdb;
        public readonly List<string> Sent = new List<string>();
        public RecordingChannel(RunOptions gdb) { _Gdb = gdb; }
        /// <summary>
        /// Each line is recorded before it reaches gdb, so Sent shows the answer whatever gdb does
        /// with it.
        /// </summary>
        public void SendLine(string line) { Sent.Add(line); _Gdb.SendLine(line); }
        public bool Interrupt() => _Gdb.Interrupt();
        public bool IsAttached => _Gdb.IsAttached;
        public void OnCommandFinished() => _Gdb.OnCommandFinished();
        public void ReportProgress(string text) => _Gdb.ReportProgress(text);
        public void Dispose() => _Gdb.Dispose();
    }

    [Fact]
    public void PingAnswersThePendingYesNoQuestionOfAStalledCommand()
    {
        // GdbPatterns comes from GdbSessionTests; its console prefix pattern matches a line ending
        // in (y or n) and a space.
        var session = new ResponseSession(GdbSessionTests.GdbPatterns(), new GDBController.GDBSettings());
        var gdb = new RunOptions("gdb", "-q -nx --interpreter=mi2", null, null, session, null, RunOptions.OutputFraming.Lines, null, null);
        // Any line of gdb's own clears a pending question: the question is injected only once
        // gdb has been quiet for a while after its start-up output.
        long lastLineTicks = DateTime.Now.Ticks;
        // The event fires on gdb's output thread while the test thread polls the value, so both
        // sides use Interlocked.
        session.RawLineReceived += (sender, target, kind, line, context2, time) => Interlocked.Exchange(ref lastLineTicks, DateTime.Now.Ticks);
        gdb.Start();
        using (var channel = new RecordingChannel(gdb))
        {
            Assert.True(session.AttachTransport(channel, true));
            // Polls every 50 ms until 500 ms pass with no line from gdb.
            while (DateTime.Now.Ticks - Interlocked.Read(ref lastLineTicks) < TimeSpan.FromMilliseconds(500).Ticks)
                Thread.Sleep(50);
            // The question arrives as an MI console record; the prompt read below is its text
            // without the quotes.
            session.LineReceived(gdb, SwitchState.On, "~\"Quit anyway? (y or n) \"");
            // Completed is an unset event, so the command is still pending when the context is
            // made.
            var context = new GDBTimeoutContext(session, new GDBCommandArgs { CommandName = "-exec-run", Completed = new ManualResetEvent(false) });
            Assert.Equal("Quit anyway? (y or n) ", context.ModalPrompt.Prompt);

            context.Ping(null);

            // The answer is the last line sent.
            Assert.Equal("y", channel.Sent[channel.Sent.Count - 1]);
            Assert.Null(context.ModalPrompt);
        }
    }
}
