/*
 * Starts a copy of /bin/sleep under a unique name and checks that
 * ProcessTerminator.TerminateRunningInstances asks the user once. It then either kills the running
 * instance or leaves it alone, depending on the answer. AnsweringReporter answers for the user:
 * each GUI invocation counts a question and returns the fixed answer, and the other reporting
 * calls do nothing. Both tests kill and delete whatever is left in their finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dravidor.GUI.Portable.Legacy;
using Xunit;

public class RemoteProcessTests
{
    /// <summary>
    /// The progress window of the job, where the user answers the question with the given answer.
    /// </summary>
    class AnsweringReporter : IItemizedProgressReporter, IGuiThreadInvoker
    {
        readonly bool _Answer;
        public int Questions;

        public AnsweringReporter(bool answer)
        {
            _Answer = answer;
        }

        public _Result InvokeGUIAction<_Result>(ResultCallback2<_Result> callback)
        {
            Questions++;
            // The cast through object works only when _Result is bool; any other result type
            // throws InvalidCastException.
            return (_Result)(object)_Answer;
        }

        /// <summary>
        /// Runs the action at once on the calling thread.
        /// </summary>
        public void QueueGUIAction(Action action) => action();
        public int CurrentStage { get; set; }
        public void ReportTaskProgress(string text = null) { }
        public void ReportTaskProgress(long done, long total, string text = null) { }
        public void ReportTaskCompletion(bool success) { }
        public void SkipCurrentTask() { }
        public void FlagTaskAsSkipped(int index) { }
        public void AppendLogLine(string line) { }
        public bool IsAborted => false;
        public event ThreadStart Aborted { add { } remove { } }
        public bool ThrowIfCanceled { get; set; }
    }

    static Process StartCopyOfSleep(string directory, out string imagePath)
    {
        Directory.CreateDirectory(directory);
        // A random eight-character suffix gives the image a name no other process has, so only
        // this copy matches.
        imagePath = Path.Combine(directory, "s10sleeper" + Guid.NewGuid().ToString("N").Substring(0, 8));
        File.Copy("/bin/sleep", imagePath);
        var process = Process.Start(new ProcessStartInfo(imagePath, "60") { UseShellExecute = false });
        // Wait until the child runs the copied image (not the starting runtime) before looking for it.
        string cmdline = "/proc/" + process.Id + "/cmdline";
        // Polls at most 100 times at 50 ms intervals, about five seconds, and returns even if the
        // image never shows up.
        for (int i = 0; i < 100 && !(File.Exists(cmdline) && File.ReadAllText(cmdline).StartsWith(imagePath)); i++)
            Thread.Sleep(50);
        return process;
    }

    [Fact]
    public void RunningInstanceIsKilledOnceTheUserAgrees()
    {
        string directory = Path.Combine(Path.GetTempPath(), "RemoteProcessTests");
        var process = StartCopyOfSleep(directory, out var imagePath);
        try
        {
            var user = new AnsweringReporter(true);
            using (var runner = CommandRunner2.CreateLocal())
                Assert.True(ProcessTerminator.TerminateRunningInstances(runner, imagePath, Path.GetFileName(imagePath), user));
            Assert.Equal(1, user.Questions);
            // Waits up to ten seconds for the killed process to exit.
            Assert.True(process.WaitForExit(10000));
        }
        finally
        {
            // Kills the copy if the test failed before it was terminated.
            if (!process.HasExited)
                process.Kill();
            File.Delete(imagePath);
        }
    }

    [Fact]
    public void RunningInstanceIsLeftAloneWhenTheUserRefuses()
    {
        string directory = Path.Combine(Path.GetTempPath(), "RemoteProcessTests");
        var process = StartCopyOfSleep(directory, out var imagePath);
        try
        {
            using (var runner = CommandRunner2.CreateLocal())
                Assert.False(ProcessTerminator.TerminateRunningInstances(runner, imagePath, Path.GetFileName(imagePath), new AnsweringReporter(false)));
            // Refusing returns false, and the process keeps running.
            Assert.False(process.HasExited);
        }
        finally
        {
            if (!process.HasExited)
                process.Kill();
            // Waits for the killed process to exit before its image is deleted.
            process.WaitForExit(10000);
            File.Delete(imagePath);
        }
    }
}
