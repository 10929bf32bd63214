/*
 * Compiles a small C program with gcc into a fresh temporary folder. It then runs a one-test set
 * against that program under gdb through EmbeddedTestRunner and collects every report packet the
 * runner writes. Each fact passes its own steps to Run and checks the packets: a start and an end
 * with no failure when the steps hold, or a single failure packet whose text names the cause. The
 * folder is deleted after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Embedded.IntegrationTests;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.TestEngine;
using VisualGDBProjectHelpers;
using Xunit;
using Step = VisualGDB.Backend.Embedded.IntegrationTests.EmbeddedIntegrationTest.TestStep;

/// <summary>
/// Integration test sets run as the test container runs them: the program loaded under GDB,
/// stopped at main, and each test's steps driven by EmbeddedTestRunner, its reports read back.
/// </summary>
public class IntegrationTestRunnerTests : IDisposable
{
    /// <summary>
    /// add(20, 22) stores 42 in sum on the line that carries the sum_computed tag, so a condition
    /// checked there sees sum as 42.
    /// </summary>
    const string Program = @"int add(int a, int b)
{
    int sum = a + b; // @sum_computed
    return sum;
}
int main(void) { return add(20, 22) == 42 ? 0 : 1; }
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "itest-" + Path.GetRandomFileName());

    public IntegrationTestRunnerTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        // -g and -O0 keep debug information and an unoptimised sum that gdb can stop on and
        // evaluate; a non-zero gcc exit code fails the test in its constructor.
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Writes settings that launch gdb on the built prog and loads them back from the saved file.
    /// It wraps the steps in a single test named AddsNumbers and returns the packets read from the
    /// runner's stream until ReadPacket gives null.
    /// </summary>
    List<TestReportingProtocolReader.TestPacket> Run(params Step[] steps)
    {
        var settings = new VisualGDBProjectSettings2
        {
            Debug = new LocalDebugSubsystemSettings { LaunchGDBSettings = new GDBLaunchParametersNewInstance { GDBExe = "gdb", DebuggedProgram = "$(ProjectDir)/prog" } },
        };
        string file = Path.Combine(dir, "prog.vgdbsettings");
        settings.SaveAsOrThrow(file, true);
        var test = new CallFrame { TestID = "AddsNumbers", Name = "AddsNumbers", FilePath = Path.Combine(dir, "tests.vgdbtests"), NumericID = 1, Test = new EmbeddedIntegrationTest { Name = "AddsNumbers", Steps = steps } };

        var packets = new List<TestReportingProtocolReader.TestPacket>();
        using (var context = new DebugLaunchContext(VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file)), null, new GDBSessionLaunchOptions(null), null, LaunchMode.Default, PathSegments.ContextKind.Default))
        {
            context.q.ApplySettings(null, false);
            using (var runner = new EmbeddedTestRunner(context, new[] { test }, false))
            {
                runner.Execute();
                var stream = runner.OpenStream();
                // The breakpoint at main is set after the runner has started and its stream is
                // open; the assert checks that gdb accepted it.
                Assert.NotNull(context.q.Profile.Options.SetBreakpointByLocation("main"));
                context.q.SetLogging(false);
                var reader = new TestReportingProtocolReader();
                for (var packet = reader.ReadPacket(stream); packet != null; packet = reader.ReadPacket(stream))
                    packets.Add(packet);
            }
        }
        return packets;
    }

    /// <summary>
    /// Stops at the tagged line as breakpoint 1 and expects the continue to hit that breakpoint
    /// with add called from main. It then evaluates the given condition there.
    /// </summary>
    static Step[] StopAtTag(string condition) => new Step[]
    {
        new Step.CreateBreakpoint { BreakpointNumber = 1, BreakpointRequest = new EmbeddedIntegrationTest.BreakpointRequest.CodeTag { RelativeFilePath = "prog.c", Name = "sum_computed" } },
        new Step.ResumeExecution { Type = ResumeExecutionType.Continue, ExpectedBreakpoint = 1 },
        new Step.VerifyLocation { CallStackFunctions = new[] { "add", "main" } },
        new Step.CheckCondition { Condition = condition },
    };

    [Fact]
    public void StepsRunFromTheTaggedLine()
    {
        var packets = Run(StopAtTag("sum == 42"));
        Assert.Equal("AddsNumbers", Assert.IsType<TestReportingProtocolReader.TestStartingPacket>(packets.First()).TestName);
        Assert.IsType<TestReportingProtocolReader.TestEndedPacket>(packets.Last());
        Assert.DoesNotContain(packets, p => p is TestReportingProtocolReader.TestFailedPacket);
    }

    [Fact]
    public void MissingCodeTagFailsTheTest()
    {
        var packets = Run(new Step.CreateBreakpoint { BreakpointNumber = 1, BreakpointRequest = new EmbeddedIntegrationTest.BreakpointRequest.CodeTag { RelativeFilePath = "prog.c", Name = "no_such_tag" } });
        var failure = Assert.Single(packets.OfType<TestReportingProtocolReader.TestFailedPacket>());
        // The message holds the tag name and the full path, built from the test folder and the
        // relative file path.
        Assert.Contains("Could not find test tag no_such_tag in " + Path.Combine(dir, "prog.c"), string.Join("\n", failure.Objects.Select(o => o.ToString())));
    }

    [Fact]
    public void ABreakpointDeletedByAStepCanBeCreatedAgain()
    {
        var tag = new EmbeddedIntegrationTest.BreakpointRequest.CodeTag { RelativeFilePath = "prog.c", Name = "sum_computed" };
        // Number 1 is reused after the delete step, and the continue then has to stop at the
        // re-created breakpoint.
        var packets = Run(
            new Step.CreateBreakpoint { BreakpointNumber = 1, BreakpointRequest = tag },
            new Step.ModifyBreakpoint { BreakpointNumber = 1, Action = BreakpointAction.Delete },
            new Step.CreateBreakpoint { BreakpointNumber = 1, BreakpointRequest = tag },
            new Step.ResumeExecution { Type = ResumeExecutionType.Continue, ExpectedBreakpoint = 1 });
        Assert.DoesNotContain(packets, p => p is TestReportingProtocolReader.TestFailedPacket);
    }

    [Fact]
    public void FailedConditionIsReported()
    {
        var packets = Run(StopAtTag("sum == 41"));
        var failure = Assert.Single(packets.OfType<TestReportingProtocolReader.TestFailedPacket>());
        // With sum at 42, sum == 41 is false, and the failure reports the expression with its
        // value 0.
        Assert.Contains("'sum == 41' evaluated to 0", string.Join("\n", failure.Objects.Select(o => o.ToString())));
    }
}
