/*
 * Runs a real host program under gdb through the test engine and reads back the report that the
 * ESP-IDF channel produces. The constructor compiles a small C program with gcc into a fresh temp
 * folder, and Dispose removes it. The test saves settings that point gdb at that program and opens
 * a TestSession over a DebugLaunchContext. It then injects the greentea start line for the one
 * test and reads packets on a worker task until the stream ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.TestEngine;
using VisualGDBProjectHelpers;
using Xunit;

/// <summary>
/// A test session with the ESP-IDF report channel, run as the test container runs it: the program
/// loaded under GDB and started; its greentea lines come in as its output.
/// </summary>
public class EspIdfTestSessionTests : IDisposable
{
    /// <summary>
    /// Writing through a null pointer makes the program stop with a signal as soon as it runs,
    /// while its one test is marked as started.
    /// </summary>
    const string Program = @"int main(void)
{
    volatile int *p = 0;
    *p = 1;
    return 0;
}
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "esptest-" + Path.GetRandomFileName());

    public EspIdfTestSessionTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        // -g -O0 keeps debug information for gdb; setup fails if gcc is not on the path or the
        // compile fails.
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// A program that stops with a signal while a test runs fails that test, and the report ends.
    /// </summary>
    [Fact]
    public void CrashInARunningTestFailsIt()
    {
        var settings = new VisualGDBProjectSettings2
        {
            Debug = new LocalDebugSubsystemSettings { LaunchGDBSettings = new GDBLaunchParametersNewInstance { GDBExe = "gdb", DebuggedProgram = "$(ProjectDir)/prog" } },
        };
        string file = Path.Combine(dir, "prog.vgdbsettings");
        settings.SaveAsOrThrow(file, true);
        var framework = new TestFrameworkSettings
        {
            Configuration = new TestFrameworkDefinition.TestPlatform { TestSelection = new ESPIDFTestSelection(), TestReportChannel = new ESPIDFTestReportingChannel() },
        };
        // The test's name matches the name in the injected start line, so the session can tie the
        // crash to it.
        var tests = new[] { new CallFrame { TestID = "writes_memory", Name = "writes_memory", NumericID = 1 } };

        var packets = new List<TestReportingProtocolReader.TestPacket>();
        using (var context = new DebugLaunchContext(VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file)), null, new GDBSessionLaunchOptions(null), null, LaunchMode.Default, PathSegments.ContextKind.Default))
        using (var runner = new TestSession(context, framework, tests, false))
        {
            runner.Execute();
            context.q.ApplySettings(null, false);
            // The stream is cast to SnapshotData so the start line can be written into it as if
            // the program had printed it.
            var stream = runner.OpenStream();
            ((SnapshotData)stream).WriteMessage(TestReportingProtocolReader.TestMessageSeverity.tmsInfo, "{{__testcase_start;writes_memory}}\n");
            context.q.SetLogging(false);
            // Packets are read on a separate task so that the wait below can time out; a null
            // packet marks the end of the report.
            var reading = System.Threading.Tasks.Task.Run(() =>
            {
                var reader = new TestReportingProtocolReader();
                for (var packet = reader.ReadPacket(stream); packet != null; packet = reader.ReadPacket(stream))
                    packets.Add(packet);
            });
            // The stream must end within 60 seconds of the stop, or the reading task would block
            // indefinitely.
            Assert.True(reading.Wait(60000), "The report did not end at the stop");
        }

        // The first packet starts writes_memory, exactly one failure names it as stopped, and the
        // last packet ends the report.
        Assert.Equal("writes_memory", Assert.IsType<TestReportingProtocolReader.TestStartingPacket>(packets.First()).TestName);
        var failure = Assert.Single(packets.OfType<TestReportingProtocolReader.TestFailedPacket>());
        Assert.Contains("writes_memory stopped", string.Join("\n", failure.Objects.Select(o => o.ToString())));
        Assert.IsType<TestReportingProtocolReader.TestEndedPacket>(packets.Last());
    }
}
