/*
 * Runs the VisualGDB test executor against a recording IFrameworkHandle, and runs the test
 * platform console under Mono. The tests cover a missing container file and a pipe name announced
 * in shared memory. They also cover a test program that exits early and full discovery and run
 * through vstest.console. The program-based tests build a project with
 * LauncherTests.CreateTestProject and compile it with gcc, so gcc and the test project sources are
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using MeldeTia.Tools;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using VisualGDBTestExtensionShared;
using Xunit;

/// <summary>
/// The test adapter (part 018) as the test platform runs it.
/// </summary>
public class TestAdapterTests
{
    /// <summary>
    /// Keeps every message and result the executor sends so the tests can check them.
    /// LaunchProcessWithDebuggerAttached throws because none of these runs may start a debugger.
    /// </summary>
    class RecordingHandle : IFrameworkHandle
    {
        public readonly List<KeyValuePair<TestMessageLevel, string>> Messages = new List<KeyValuePair<TestMessageLevel, string>>();
        public readonly List<TestResult> Results = new List<TestResult>();
        public bool EnableShutdownAfterTestRun { get; set; }
        public void SendMessage(TestMessageLevel testMessageLevel, string message) => Messages.Add(new KeyValuePair<TestMessageLevel, string>(testMessageLevel, message));
        public void RecordResult(TestResult testResult) => Results.Add(testResult);
        public void RecordStart(TestCase testCase) { }
        public void RecordEnd(TestCase testCase, TestOutcome outcome) { }
        public void RecordAttachments(IList<AttachmentSet> attachmentSets) { }
        public int LaunchProcessWithDebuggerAttached(string filePath, string workingDirectory, string arguments, IDictionary<string, string> environmentVariables) => throw new NotSupportedException();
    }

    [Fact]
    public void MissingContainerIsReportedToTheTestWindowAndFailsTheRun()
    {
        // A new GUID makes sure the file does not exist; it is never created.
        string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vgdbtestcontainer");
        var handle = new RecordingHandle();

        // The exception is not caught inside RunTests; it reaches the caller after the messages
        // below have been sent.
        var ex = Assert.Throws<FileNotFoundException>(() => new VisualGDBTestExecutor().RunTests(new[] { source }, null, handle));

        Assert.Equal(source, ex.FileName);
        Assert.Contains(handle.Messages, m => m.Key == TestMessageLevel.Informational && m.Value == "Running tests from " + source + "...");
        // The error message sent to the test window is the same text as the exception's message.
        Assert.Contains(handle.Messages, m => m.Key == TestMessageLevel.Error && m.Value == ex.Message);
        Assert.Empty(handle.Results);
    }

    [Fact]
    public void PipeNameAnnouncedForTheHostIsClearedOnceRead()
    {
        // The block is named after the current process, which is the one running the executor, so
        // the executor finds this block.
        string name = SharedMemory.GetNameForProcess(Process.GetCurrentProcess().Id);
        using (var block = new SharedMemoryBlock(name, 256, true))
        {
            block.WriteData(0, Encoding.ASCII.GetBytes("p018-no-such-pipe-" + Guid.NewGuid().ToString("N")), 0, -1);
            var handle = new RecordingHandle();

            // Nobody serves the announced pipe, so connecting to it fails the run.
            Assert.ThrowsAny<Exception>(() => new VisualGDBTestExecutor().RunTests(new[] { "unused.vgdbtestcontainer" }, null, handle));

            // Every byte of the block is zero after the run, even though connecting to the pipe
            // failed, so the announced name is not used again.
            Assert.All(block.ReadData(0, block.LengthInBytes), b => Assert.Equal(0, b));
        }
        // The block leaves a backing file named after it in the temp directory, which is removed
        // here.
        File.Delete(Path.Combine(Path.GetTempPath(), name + ".shm"));
    }

    /// <summary>
    /// A test whose program exits before the test's end packet is completed as failed, not
    /// reported as skipped with the tests that never started.
    /// </summary>
    [Fact]
    public void TestWhoseProgramExitsBeforeItsEndIsReportedFailed()
    {
        string dir = Path.Combine(Path.GetTempPath(), "adapter-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string container = LauncherTests.CreateTestProject(dir);
        string program = Path.Combine(dir, "tests.c");
        // Subtraction's failure report is replaced with exit(1), so the program ends in the middle
        // of that test. Addition runs before it and still passes.
        File.WriteAllText(program, File.ReadAllText(program).Replace("report_failure(\"5 - 3 is not 3\");", "exit(1);"));
        // The program is rebuilt in the project directory so the executor runs the changed source.
        Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o tests tests.c") { WorkingDirectory = dir, UseShellExecute = false }).WaitForExit();
        var handle = new RecordingHandle();

        new VisualGDBTestExecutor().RunTests(new[] { container }, null, handle);

        Assert.Contains(handle.Results, r => r.TestCase.DisplayName == "Addition" && r.Outcome == TestOutcome.Passed);
        Assert.Contains(handle.Results, r => r.TestCase.DisplayName == "Subtraction" && r.Outcome == TestOutcome.Failed);
    }

    /// <summary>
    /// The README's command: the test platform's console from NuGet, under Mono, loads the adapter
    /// from its folder, discovers the tests of a test container and runs them.
    /// </summary>
    [Fact]
    public void TestPlatformConsoleDiscoversAndRunsTheTestsOfAContainer()
    {
        string dir = Path.Combine(Path.GetTempPath(), "adapter-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string container = LauncherTests.CreateTestProject(dir);
        // NUGET_PACKAGES overrides the package folder; otherwise NuGet's default folder in the
        // user profile is used.
        string packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        string console = Path.Combine(packages, "microsoft.testplatform", "16.0.1", "tools", "net451", "Common7", "IDE", "Extensions", "TestPlatform", "vstest.console.exe");
        // The adapter's own output folder, of the configuration that these tests are built in.
        string bin = Path.GetDirectoryName(typeof(TestAdapterTests).Assembly.Location);
        // Path.GetFileName(bin) is the configuration folder name, for example Debug. Going three
        // levels up from bin and into the adapter project picks its output for the same
        // configuration.
        string adapter = Path.Combine(bin, "..", "..", "..", "018_VisualGDBTestExtensionShared", "bin", Path.GetFileName(bin));
        var info = new ProcessStartInfo("mono", $"\"{console}\" /TestAdapterPath:\"{adapter}\" \"{container}\"") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(info))
        {
            // The output is read to the end before WaitForExit, so a full stdout pipe cannot block
            // the console.
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Contains("Passed   Addition", text);
            Assert.Contains("Failed   Subtraction", text);
            // One test passes and one fails, because the project's Subtraction test reports a
            // failure.
            Assert.Contains("Total tests: 2. Passed: 1. Failed: 1.", text);
        }
    }
}
