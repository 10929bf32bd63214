/*
 * Checks that a GDB stub debug method launches its stub once, with system variables expanded, and
 * then runs the startup commands on each GDB connection. When connecting, "$$mode$$" is filled
 * from the auto-program profile and "$$flash$$" or "$$verify$$" becomes the commands of a custom
 * startup sequence. Host, Session, Tool and Progress are recording fakes, and Extension supplies
 * the sequence builder under test. The first test connects twice through the same host. The
 * Programmed flag set by the first connection is what sends the second connection down the skip
 * path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BSPEngine;
using Xunit;

public class GdbStubStartupTests
{
    class Host : IDebugStartService
    {
        /// <summary>
        /// Read by IsCurrentFirmwareAlreadyProgrammed and set by OnFirmwareProgrammedSuccessfully,
        /// so programming state carries from one connection to the next on the same host.
        /// </summary>
        public bool Programmed;
        public int ProgrammedReports;
        public readonly List<string> Launched = new List<string>();
        /// <summary>
        /// The only system variable, so every "$$SYS:PORT$$" in the stub arguments and startup
        /// commands must expand to 3333.
        /// </summary>
        public Dictionary<string, string> SystemDictionary { get; } = new Dictionary<string, string> { ["SYS:PORT"] = "3333" };
        public LoadedBSP.ConfiguredMCU MCU => null;
        public string TargetPath => "app.elf";
        /// <summary>
        /// Command and arguments are joined by one space, which is the form the launch assertion
        /// compares against, e.g. "stub --port 3333".
        /// </summary>
        public IExternalToolInstance LaunchCommandLineTool(CommandLineToolLaunchInfo info) { Launched.Add(info.Command + " " + info.Arguments); return new Tool(); }
        public bool IsCurrentFirmwareAlreadyProgrammed() => Programmed;
        public void OnFirmwareProgrammedSuccessfully() { ProgrammedReports++; Programmed = true; }
    }

    class Tool : IExternalToolInstance
    {
        /// <summary>
        /// The stub always reports running, has no output, and cannot be stopped, so nothing in
        /// these tests depends on the stub process itself.
        /// </summary>
        public bool IsRunning => true;
        public string AllText => "";
        public void TerminateProgram() { }
    }

    /// <summary>
    /// Answers "^done" to every command; the flash check reads 0 the first time and 1 after, as a
    /// device that needs the write tried again.
    /// </summary>
    class Session : ISimpleGDBSession
    {
        public readonly List<string> Commands = new List<string>();
        public string Breakpoint;
        public string[] Output = new string[0];
        /// <summary>
        /// Counts evaluations over the whole session, whatever the expression, so only the first
        /// check of a session sees "0".
        /// </summary>
        int _Checks;
        /// <summary>
        /// Records every command in order and answers "^done". The flag is ignored, so the expected
        /// "target remote :3333" only appears if the caller has already expanded variables.
        /// StubOutput carries Output so a test can feed lines to "@" checks.
        /// </summary>
        public SimpleGDBCommandResult RunGDBCommand(string command, bool expandSystemVariables = true) { Commands.Add(command); return new SimpleGDBCommandResult { MainStatus = "^done", StubOutput = Output }; }
        public string EvaluateExpression(string expression) => _Checks++ == 0 ? "0" : "1";
        public ILoadProgressReporter CreateScopedProgressReporter(string caption, string[] stages) => new Progress();
        /// <summary>
        /// Kept so tests can assert that the sequence's InitialHardBreakpointExpression reached the
        /// session.
        /// </summary>
        public void RequestInitialBreakpoint(string initialHardBreakpointExpression) => Breakpoint = initialHardBreakpointExpression;
        public void SendInformationalOutput(string line) { }
        public void ConnectToExtendedRemote(string host, int port, bool expectTargetToRun) { }
        public void EnableAsyncMode(GDBAsyncMode async, bool nonstop, bool useInterruptToBreak) { }
        public IHiddenStopAwaiter InterceptFirstStoppedEvent() => null;
        public void ResumeAndWaitForStop(int timeout) { }
        public void StepAndWaitForStop(StepKind kind, int timeout) { }
    }

    class Progress : ILoadProgressReporter
    {
        public void ReportTaskCompletion(bool successful) { }
        public void ReportTaskProgress(long progress, long maxProgress, string additionalInfo = null) { }
        public void AppendLogLine(string text) { }
        /// <summary>
        /// Rethrows, so any exception reported while loading fails the test.
        /// </summary>
        public void ReportException(Exception ex) => throw ex;
        public bool IsAborted => false;
        public event ThreadStart Aborted { add { } remove { } }
        public event ThreadStart Disposed { add { } remove { } }
        public void Dispose() { }
    }

    /// <summary>
    /// First step halts the target and accepts it from "^done". Second step loads the host's target
    /// path, evaluates "$flash_ok", compares it with "1" through "$$RESULT$$", and may be retried.
    /// </summary>
    class Flash : ICustomStartupSequenceBuilder
    {
        public string ID => "flash";
        public string Title => "Programming FLASH";
        public string FirstStepName => "Preparing";
        public string SecondStepName => "Writing";
        public CustomStartupSequence BuildSequence(string targetPath, Dictionary<string, string> systemVariables, Dictionary<string, string> parameters, LiveMemoryLineHandler logger) => new CustomStartupSequence
        {
            Steps = new[]
            {
                new CustomStartupSequence.Step { Commands = new[] { "mon halt" }, CheckResult = true },
                new CustomStartupSequence.Step { Commands = new[] { "load " + targetPath }, ResultCheckExpression = "$flash_ok", ResultCheckCondition = new Condition.Equals { Expression = "$$RESULT$$", ExpectedValue = "1" }, CanRetry = true },
            },
            InitialHardBreakpointExpression = "main",
        };
    }

    /// <summary>
    /// One step checked by the stub's output alone ("@" and a regex), with no condition on it.
    /// </summary>
    class Verify : ICustomStartupSequenceBuilder
    {
        public string ID => "verify";
        public string Title => "Verifying FLASH";
        public string FirstStepName => "Preparing";
        public string SecondStepName => "Verifying";
        public CustomStartupSequence BuildSequence(string targetPath, Dictionary<string, string> systemVariables, Dictionary<string, string> parameters, LiveMemoryLineHandler logger) => new CustomStartupSequence
        {
            Steps = new[] { new CustomStartupSequence.Step { Commands = new[] { "mon verify" }, ResultCheckExpression = @"@^verified (\d+)$" } },
            InitialHardBreakpointExpression = "main",
        };
    }

    class Extension : IDebugMethodExtension2
    {
        /// <summary>
        /// Settable in an object initializer so a test can swap the builder. StartupSequences
        /// builds a new one-element array from it on each read.
        /// </summary>
        public ICustomStartupSequenceBuilder Sequence = new Flash();
        public ICustomStartupSequenceBuilder[] StartupSequences => new ICustomStartupSequenceBuilder[] { Sequence };
        public void AdjustDebugMethod(LoadedBSP.ConfiguredMCU mcu, ConfiguredDebugMethod method) { }
    }

    [Fact]
    public void StartsTheStubAndProgramsTheDeviceOnlyWhenItsProgramChanged()
    {
        // "$$flash$$" matches the Flash builder's ID and the program regex. The empty And
        // condition and the two KeyValue lists decide whether "mode" becomes "program" or "skip".
        var method = new DebugMethod
        {
            ID = "test.stub",
            GDBStubCommand = new CommandLineToolLaunchInfo { Command = "stub", Arguments = "--port $$SYS:PORT$$" },
            GDBStartupCommands = new[] { "target remote :$$SYS:PORT$$", "mon mode $$mode$$", "$$flash$$" },
            AutoProgramProfile = new AutoProgramProfile
            {
                AutoProgramCondition = new Condition.And(),
                ProgramCommandRegex = "flash",
                VarsToProgram = new[] { new PropertyDictionary.KeyValue { Key = "mode", Value = "program" } },
                VarsToSkip = new[] { new PropertyDictionary.KeyValue { Key = "mode", Value = "skip" } },
            },
        };
        // The factory makes the controller under test from the configured method.
        var configured = new ConfiguredDebugMethod(new LoadedBSP.LoadedDebugMethod(method, null, "."), default(DebugMethodReference), m => new GdbStubDebugMethodController(m)) { Extension = new Extension() };
        var host = new Host();

        var stub = configured.Controller.StartGDBStub(host, new DebugStartContext { Method = configured });
        // Exactly one stub launch, with the port variable expanded.
        Assert.Equal(new[] { "stub --port 3333" }, host.Launched);

        var session = new Session();
        stub.ConnectGDBToStub(host, session);
        // The write is checked once, fails, and the sequence starts over from its first step.
        Assert.Equal(new[] { "target remote :3333", "mon mode program", "mon halt", "load app.elf", "mon halt", "load app.elf" }, session.Commands);
        // Reported once even though the write step ran twice: the retry recovers, and success is
        // reported after the sequence finishes.
        Assert.Equal(1, host.ProgrammedReports);
        Assert.Equal("main", session.Breakpoint);

        // A fresh session on the same stub and host. Programmed is now true, so the profile picks
        // the skip values.
        session = new Session();
        stub.ConnectGDBToStub(host, session);
        Assert.Equal("mon mode skip", session.Commands[1]);
    }

    [Fact]
    public void AcceptsAMatchingStubOutputLineOfAStepWithoutACondition()
    {
        // Only the verify sequence is started, with no auto-program profile.
        var method = new DebugMethod { ID = "test.stub", GDBStubCommand = new CommandLineToolLaunchInfo { Command = "stub", Arguments = "" }, GDBStartupCommands = new[] { "$$verify$$" } };
        var configured = new ConfiguredDebugMethod(new LoadedBSP.LoadedDebugMethod(method, null, "."), default(DebugMethodReference), m => new GdbStubDebugMethodController(m)) { Extension = new Extension { Sequence = new Verify() } };
        var host = new Host();
        var stub = configured.Controller.StartGDBStub(host, new DebugStartContext { Method = configured });

        // The single line "verified 1" matches the step's "@^verified (\d+)$" regex on stub
        // output.
        var session = new Session { Output = new[] { "verified 1" } };
        stub.ConnectGDBToStub(host, session);
        // One command and no retry: the output match alone accepts the step.
        Assert.Equal(new[] { "mon verify" }, session.Commands);
        Assert.Equal("main", session.Breakpoint);
    }
}
