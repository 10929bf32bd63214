/*
 * Round-trips test report packets through TestReportingProtocolReader.ReadPacket over four kinds
 * of stream: a queue that yields one byte per read, a local named pipe, a semihosting channel fed
 * in chunks, and a channel that turns greentea lines into packets. Each test builds its input with
 * the packets' own Synthesize or by writing to the channel. It then calls ReadPacket on one reader
 * and one stream until the result is null. The checks cover packet order and fields, packets that
 * must be dropped, and null at the end of data or on a cut-off packet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.TestEngine;
using Xunit;

/// <summary>
/// The test report stream as the test runners read it: packets written by the test side, read
/// back by the reader the command-line runner and the test adapter use.
/// </summary>
public class TestEngineTests
{
    /// <summary>
    /// Hands out one byte per read and, like the remote pipe, accepts only offset 0.
    /// </summary>
    class TrickleStream : TestReportingProtocolReader.IBasicStream
    {
        /// <summary>
        /// Bytes not yet read, taken from the front in the order given.
        /// </summary>
        readonly Queue<byte> _Data;
        public TrickleStream(IEnumerable<byte> data) => _Data = new Queue<byte>(data);
        /// <summary>
        /// Ignores count and returns a single byte, so a reader using it has to loop over short
        /// reads. Returning 0 once the queue is empty is what ReadPacket treats as the end of data.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            // Only buffer[0] is ever filled, so a reader that asks to fill further into its buffer
            // gets an exception here instead of wrong bytes.
            if (offset != 0)
                throw new NotSupportedException();
            if (_Data.Count == 0)
                return 0;
            buffer[0] = _Data.Dequeue();
            return 1;
        }
        public void Dispose() { }
    }

    [Fact]
    public void ReadsTheReportOfOneFailedTest()
    {
        // 300 characters is above 255, so the round trip covers a message whose length does not
        // fit in one byte.
        string longMessage = new string('x', 300);
        // The failure carries two objects, a summary and a one-frame call stack; the checks below
        // read each back by type with OfType and Single.
        var failure = new TestReportingProtocolReader.TestFailedPacket(new TestReportingProtocolReader.TestFailedPacket.TestObject[]
        {
            new TestReportingProtocolReader.TestFailedPacket.TestObject.ErrorSummary("expected 1"),
            new TestReportingProtocolReader.TestFailedPacket.TestObject.CallStack(new[] { new TestReportingProtocolReader.TestFailedPacket.TestObject.CodeLocation { Function = "TestA", File = "tests.c", Line = 12 } }),
        });
        var bytes = new List<byte>();
        bytes.AddRange(new TestReportingProtocolReader.TestStartingPacket { TestID = 7, ReferenceAddress = 0x8000100, TestName = "TestA" }.Synthesize());
        // A timestamp packet only paces the sender: 5 bytes of payload, type 6 and the value.
        bytes.AddRange(new byte[] { 5, 6, 1, 0, 0, 0 });
        bytes.AddRange(new TestReportingProtocolReader.TestMessagePacket(TestReportingProtocolReader.TestMessageSeverity.tmsWarning, longMessage).Synthesize());
        bytes.AddRange(failure.Synthesize());
        bytes.AddRange(new TestReportingProtocolReader.TestEndedPacket().Synthesize());

        var reader = new TestReportingProtocolReader();
        var stream = new TrickleStream(bytes);
        var started = Assert.IsType<TestReportingProtocolReader.TestStartingPacket>(reader.ReadPacket(stream));
        Assert.Equal(7U, started.TestID);
        Assert.Equal(0x8000100UL, started.ReferenceAddress);
        Assert.Equal("TestA", started.TestName);

        // The packet after the start is the message, so the timestamp packet between them is
        // consumed by ReadPacket and never returned.
        var message = Assert.IsType<TestReportingProtocolReader.TestMessagePacket>(reader.ReadPacket(stream));
        // Written as tmsWarning and compared with Warning, so the two members must be equal values
        // of TestMessageSeverity.
        Assert.Equal(TestReportingProtocolReader.TestMessageSeverity.Warning, message.Severity);
        Assert.Equal(longMessage, message.Message);

        var failed = Assert.IsType<TestReportingProtocolReader.TestFailedPacket>(reader.ReadPacket(stream));
        Assert.Equal("expected 1", failed.Objects.OfType<TestReportingProtocolReader.TestFailedPacket.TestObject.ErrorSummary>().Single().Summary);
        var frame = failed.Objects.OfType<TestReportingProtocolReader.TestFailedPacket.TestObject.CallStack>().Single().Frames.Single();
        Assert.Equal(("TestA", "tests.c", 12), (frame.Function, frame.File, frame.Line));

        Assert.IsType<TestReportingProtocolReader.TestEndedPacket>(reader.ReadPacket(stream));
        Assert.Null(reader.ReadPacket(stream));
    }

    [Fact]
    public void TruncatedPacketEndsTheStream()
    {
        byte[] packet = new TestReportingProtocolReader.TestMessagePacket(TestReportingProtocolReader.TestMessageSeverity.tmsInfo, "hello").Synthesize();
        // All but the last byte, so the data ends inside a packet and ReadPacket returns null
        // instead of a partial packet or an exception.
        Assert.Null(new TestReportingProtocolReader().ReadPacket(new TrickleStream(packet.Take(packet.Length - 1))));
    }

    [Fact]
    public void ReportOfALocalTestProgramArrivesOverItsPipe()
    {
        // A fresh GUID in the name keeps repeated or concurrent runs from meeting an existing
        // pipe.
        string pipeName = "s11-test-report-" + Guid.NewGuid().ToString("N");
        byte[] packet = new TestReportingProtocolReader.TestMessagePacket(TestReportingProtocolReader.TestMessageSeverity.tmsInfo, "hello").Synthesize();
        // The report stream is opened before the client connects, and the client waits up to 10
        // seconds for it.
        using (var stream = new LocalPipeReportStream(pipeName, null))
        {
            // The client's using block closes its end before any read, so after the one packet the
            // reader finds the pipe closed.
            using (var program = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.Out))
            {
                program.Connect(10000);
                program.Write(packet, 0, packet.Length);
            }

            var reader = new TestReportingProtocolReader();
            var message = Assert.IsType<TestReportingProtocolReader.TestMessagePacket>(reader.ReadPacket(stream));
            Assert.Equal("hello", message.Message);
            // The program closed its end: the stream ends.
            Assert.Null(reader.ReadPacket(stream));
        }
    }

    /// <summary>
    /// The debug method of an embedded session, as far as the semihosting channel uses it.
    /// </summary>
    class StartCountingController : IDebugController
    {
        /// <summary>
        /// Counts calls to Start; every other member returns null or a fixed value, or does
        /// nothing.
        /// </summary>
        public int Starts;
        public BSPEngine.ConfiguredDebugMethod DebugMethod => null;
        public void ApplyOptions(int index, DebugOption option) { }
        public void Start() => Starts++;
        public void Attach(NullTerminal terminal) { }
        public bool IsAttached() => true;
        public void Enable(bool enable) { }
        public DebugSettings2 Settings => null;
        public void Detach() { }
        public HashSet<string> ExcludedNames => null;
        public int? Timeout => null;
    }

    [Fact]
    public void ReportOfAnEmbeddedProgramArrivesOverSemihosting()
    {
        var controller = new StartCountingController();
        byte[] packet = new TestReportingProtocolReader.TestMessagePacket(TestReportingProtocolReader.TestMessageSeverity.tmsInfo, "hello").Synthesize();
        using (var stream = new SemihostingReportStream(controller))
        {
            // The target writes the packet in pieces of its own choosing.
            stream.WriteChannelData(0x43, packet, 0, 3);
            // Writes the remaining bytes from offset 3, so the two writes together carry the whole
            // packet exactly once.
            stream.WriteChannelData(0x43, packet, 3, packet.Length - 3);
            // Ending the report after the program exits makes the read after the message return
            // null and, as the final assert shows, calls Start once.
            stream.CompleteReport(ReportStage.ProgramExited, null);

            var reader = new TestReportingProtocolReader();
            var message = Assert.IsType<TestReportingProtocolReader.TestMessagePacket>(reader.ReadPacket(stream));
            Assert.Equal("hello", message.Message);
            Assert.Null(reader.ReadPacket(stream));
            // The target is let run on once the report stage is handled.
            Assert.Equal(1, controller.Starts);
        }
    }

    /// <summary>
    /// An ESP-IDF test program's greentea lines, passed on as the program's output, become the
    /// report; a test that the filter leaves out, or that the runner does not know, is dropped
    /// with its output.
    /// </summary>
    [Fact]
    public void ReportOfAnEspIdfProgramComesFromItsGreenteaLines()
    {
        // The starting packet carries NumericID, not the string TestID, so divides comes back with
        // TestID 3.
        var tests = new[]
        {
            new CallFrame { TestID = "adds", Name = "adds", NumericID = 1 },
            new CallFrame { TestID = "skipped", Name = "skipped", NumericID = 2 },
            new CallFrame { TestID = "divides", Name = "divides", NumericID = 3 },
        };
        var gdb = new GdbSession2(new GDBController.GDBSettings(), VisualGDB.Backend.RegularExpressionCollection.BuildGDBSessionProfile());
        // The filter leaves out only "skipped". The same object is written through WriteMessage
        // and then passed to ReadPacket as the report stream.
        SnapshotData channel = new GreenteaReportChannel(gdb, null, new ESPIDFTestSelection(), new ESPIDFTestReportingChannel(), tests, t => t.TestID != "skipped");
        var info = TestReportingProtocolReader.TestMessageSeverity.tmsInfo;
        // A known, selected test gives a start, its output line and an end, with no failure packet
        // between them.
        channel.WriteMessage(info, "{{__testcase_start;adds}}\nadding\n{{__testcase_finish;adds;1;0}}\n");
        // The filter leaves this test out, so neither its packets nor its output line reach the
        // report.
        channel.WriteMessage(info, "{{__testcase_start;skipped}}\nnot shown\n{{__testcase_finish;skipped;1;0}}\n");
        // This test is not in the tests array, so only a message naming it is reported and its
        // output is dropped.
        channel.WriteMessage(info, "{{__testcase_start;unknown}}\nnot shown\n{{__testcase_finish;unknown;0;1}}\n");
        // A line may come in pieces.
        channel.WriteMessage(info, "{{__testcase_st");
        // Completes the split start line, which yields a single start packet for divides; that
        // test's finish line then yields a failure packet naming it.
        channel.WriteMessage(info, "art;divides}}\n{{__testcase_finish;divides;0;1}}\n{{end;failure}}\n");

        var reader = new TestReportingProtocolReader();
        Assert.Equal("adds", Assert.IsType<TestReportingProtocolReader.TestStartingPacket>(reader.ReadPacket(channel)).TestName);
        Assert.Equal("adding\n", Assert.IsType<TestReportingProtocolReader.TestMessagePacket>(reader.ReadPacket(channel)).Message);
        Assert.IsType<TestReportingProtocolReader.TestEndedPacket>(reader.ReadPacket(channel));
        // The unknown test's notice comes between the end of adds and the start of divides, in the
        // order the lines were written.
        Assert.Equal("Skipping unrecognized test unknown\n", Assert.IsType<TestReportingProtocolReader.TestMessagePacket>(reader.ReadPacket(channel)).Message);
        var started = Assert.IsType<TestReportingProtocolReader.TestStartingPacket>(reader.ReadPacket(channel));
        Assert.Equal((3U, "divides"), (started.TestID, started.TestName));
        var failed = Assert.IsType<TestReportingProtocolReader.TestFailedPacket>(reader.ReadPacket(channel));
        Assert.Contains("divides", failed.Objects.OfType<TestReportingProtocolReader.TestFailedPacket.TestObject.ErrorSummary>().Single().Summary);
        Assert.IsType<TestReportingProtocolReader.TestEndedPacket>(reader.ReadPacket(channel));
        Assert.Null(reader.ReadPacket(channel));
    }
}
