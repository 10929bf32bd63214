using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MeldeTia;
using Xunit;

public class GdbSessionTests : IDisposable
{
    const string Program = @"
int counter;
int add(int a, int b) { return a + b; }
int main(void)
{
    int sum = add(20, 22);
    counter = sum;
    return counter - 42;
}
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "gdbtest-" + Path.GetRandomFileName());
    readonly string exe;

    public GdbSessionTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        exe = Path.Combine(dir, "prog");
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    static RegexPatterns GdbPatterns()
    {
        return new RegexPatterns
        {
            LldbVersionRegex = new SerializableRegex(@"^GNU gdb (\([^)]*\) )?([0-9][0-9.]*)"),
            LldbVersionAltRegex = new SerializableRegex(@"^(lldb-mi|lldb)-([0-9][0-9.]*)"),
            GdbVersionRegex = new SerializableRegex(@"^lldb version ([0-9]+)\.([0-9]+)\.([0-9]+)"),
            ContextCheckRegex = new SerializableRegex(@"^~""(Context check) ([^ ]+)"),
            ConsolePrefixRegex = new SerializableRegex(@"^(.*\(y or n\) )$"),
        };
    }

    [Fact]
    public void RunsToBreakpointAndReadsValues()
    {
        var session = new ResponseSession(GdbPatterns(), new GDBController.GDBSettings());
        ItemEventArgs stop = null;
        var stopped = new ManualResetEvent(false);
        session.StopReceived += (s, e) => { stop = e; stopped.Set(); };

        using (var channel = new GdbProcessChannel(session, dir))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.VersionInfo.IsValid);
            Assert.False(session.VersionInfo.IsLldb);
            Assert.True(session.HasFeature("thread-info"));

            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
            Assert.True(session.ExecuteMi("-break-insert add").Succeeded);

            string error;
            Assert.True(session.ExecuteCommandQuiet("-exec-run", false, out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop reported");
            Assert.Equal(GDBController.KnownStopReason.Breakpoint, stop.Reason);
            Assert.Equal("add", stop.Function);

            CommandResult value = session.ExecuteMi("-data-evaluate-expression a+b");
            Assert.Equal("^done,value=\"42\"", value.ResultLine);

            CommandResult bad = session.ExecuteMi("-data-evaluate-expression no_such_symbol");
            Assert.False(bad.Succeeded);
            Assert.Contains("no_such_symbol", bad.ErrorMessage);

            stopped.Reset();
            Assert.True(session.TryContinue(out error), error);
            Assert.True(stopped.WaitOne(20000), "no exit reported");
            Assert.Equal(GDBController.KnownStopReason.Exited, stop.Reason);
        }
    }

    [Fact]
    public void StopsAtBreakpointStepsAndReadsLocals()
    {
        var session = new GdbSession2(new GDBController.GDBSettings(), GdbPatterns());
        ItemEventArgs stop = null;
        var stopped = new ManualResetEvent(false);
        session.StopReceived += (s, e) => { stop = e; stopped.Set(); };

        using (var channel = new GdbProcessChannel(session, dir))
        {
            Assert.True(session.AttachTransport(channel, true));
            Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);

            var breakpoint = session.Options.SetBreakpoint("prog.c", 6, null);
            Assert.NotNull(breakpoint);
            Assert.True(breakpoint.HasLocations);

            string error;
            Assert.True(session.Run(out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop reported");
            Assert.Equal(GDBController.KnownStopReason.Breakpoint, stop.Reason);
            Assert.Same(breakpoint, stop.Extra);

            stopped.Reset();
            Assert.True(session.Step(GdbDebugger.StepKind.Next, stop.ThreadId, false, out error), error);
            Assert.True(stopped.WaitOne(20000), "no stop after the step");
            Assert.Equal(GDBController.KnownStopReason.StepComplete, stop.Reason);

            Assert.Equal("42", session.EvaluateExpression("sum", stop.ThreadId, 0));
            var locals = session.ListLocals(stop.ThreadId, 0);
            var sum = Assert.Single(locals, v => v.Expression == "sum");
            Assert.Equal("42", session.GetVariableValue(sum));
            Assert.Equal("int", session.GetVariableType(sum));

            Assert.Null(session.RunCommandByKind("no_such_symbol", stop.ThreadId, 0, out error));
            Assert.Contains("unable to create variable object", error);

            Assert.True(session.Options.DeleteBreakpoint(breakpoint));
            stopped.Reset();
            Assert.True(session.TryContinue(out error), error);
            Assert.True(stopped.WaitOne(20000), "no exit reported");
            Assert.Equal(GDBController.KnownStopReason.Exited, stop.Reason);
        }
    }

    [Fact]
    public void ParsesNestedRecords()
    {
        var response = new MiOutput().Parse("12^done,stack=[frame={level=\"0\",addr=\"0x401136\",func=\"add\",args=[]},frame={level=\"1\",func=\"main\"}],text=\"a\\\"b\\n\"", true, true);
        Assert.Equal(12ul, response.Token);
        Assert.Equal("done", response.RecordClass);
        var frames = response.Results.GetResultList("stack");
        Assert.Equal(2, frames.Count);
        Assert.Equal("frame", frames[0].Name);
        var frame = (MiOutput.MiTuple)frames[0].Value;
        Assert.Equal(0x401136ul, frame.GetULong("addr"));
        Assert.Equal(1, ((MiOutput.MiTuple)frames[1].Value).GetInt("level", -1));
        Assert.Equal("a\"b\n", response.Results.GetString("text"));

        // A strict parse refuses a record cut short; a lenient one keeps what came before the fault.
        Assert.Null(new MiOutput().Parse("^done,a=\"1\",b={c=\"2\"", true, true));
        var partial = new MiOutput().Parse("^done,a=\"1\",b={c=\"2\"", true, false);
        Assert.Equal("1", partial.Results.GetString("a"));
        Assert.Null(partial.Results.GetValue("b"));
    }

    /// <summary>
    /// Runs GDB as a local process and hands its output lines to the session.
    /// </summary>
    class GdbProcessChannel : CommandChannel
    {
        readonly Process process;

        public GdbProcessChannel(ILineListener listener, string workDir)
        {
            process = Process.Start(new ProcessStartInfo("gdb", "-q -nx --interpreter=mi2")
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    listener.LineReceived(this, SwitchState.On, line);
                process.WaitForExit();
                listener.SessionTerminated(this, process.ExitCode);
            }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardError.ReadLine()) != null)
                    listener.LineReceived(this, SwitchState.Off, line);
            }) { IsBackground = true }.Start();
        }

        public bool IsAttached => !process.HasExited;

        public void SendLine(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public bool Interrupt() => false;
        public void OnCommandFinished() { }
        public void ReportProgress(string text) { }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                SendLine("-gdb-exit");
                if (!process.WaitForExit(5000))
                    process.Kill();
            }
        }
    }
}
