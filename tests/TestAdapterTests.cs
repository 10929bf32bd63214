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
/// The test adapter's executor as the test host runs it, without a device.
/// </summary>
public class TestAdapterTests
{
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
        string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vgdbtestcontainer");
        var handle = new RecordingHandle();

        var ex = Assert.Throws<FileNotFoundException>(() => new VisualGDBTestExecutor().RunTests(new[] { source }, null, handle));

        Assert.Equal(source, ex.FileName);
        Assert.Contains(handle.Messages, m => m.Key == TestMessageLevel.Informational && m.Value == "Running tests from " + source + "...");
        Assert.Contains(handle.Messages, m => m.Key == TestMessageLevel.Error && m.Value == ex.Message);
        Assert.Empty(handle.Results);
    }

    [Fact]
    public void PipeNameAnnouncedForTheHostIsClearedOnceRead()
    {
        string name = SharedMemory.GetNameForProcess(Process.GetCurrentProcess().Id);
        using (var block = new SharedMemoryBlock(name, 256, true))
        {
            block.WriteData(0, Encoding.ASCII.GetBytes("p018-no-such-pipe-" + Guid.NewGuid().ToString("N")), 0, -1);
            var handle = new RecordingHandle();

            // Nobody serves the announced pipe, so connecting to it fails the run.
            Assert.ThrowsAny<Exception>(() => new VisualGDBTestExecutor().RunTests(new[] { "unused.vgdbtestcontainer" }, null, handle));

            Assert.All(block.ReadData(0, block.LengthInBytes), b => Assert.Equal(0, b));
        }
        File.Delete(Path.Combine(Path.GetTempPath(), name + ".shm"));
    }
}
