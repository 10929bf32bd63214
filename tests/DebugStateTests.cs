/*
 * Checks how the document resolver turns a stopped execution state into the debugger-state prompt
 * and source locations, and how the memory-chunk serializer lays out raw bytes.
 * RebindDocumentIndexes resolves the frames' file IDs through the file table before the prompt or
 * the locations are built.
 */
using System.Collections.Generic;
using Xunit;
using ZalmeZa.Documents;

public class DebugStateTests
{
	class FileTable : ISourceFileTable
	{
		/// <summary>
		/// Maps IDs 7 and 8 to two different paths with the same short name main.c. Any other ID,
		/// such as 3, gives the default path.
		/// </summary>
		public DocumentPath GetPathAt(int fileID) => fileID == 7 ? new DocumentPath("/src/a/main.c") : fileID == 8 ? new DocumentPath("/src/b/main.c") : default;
	}

	static NodeInfo.FrameDetails Frame(string function, int file, int line) => new NodeInfo.FrameDetails { Function = function, File = file, Line = line };

	[Fact]
	public void DebuggerStatePromptNamesTheFramesFilesByTheirShortNamesAndOneBasedLines()
	{
		var resolver = new DocumentResolver(new SynchronousDispatcher(null));
		var current = new NodeInfo.ExecutionState
		{
			IsStopped = true,
			StopReason = "breakpoint-hit",
			Threads = new[] { new NodeInfo.ThreadDetails { Name = "main", Frames = new[] { Frame("f", 8, 9), Frame("main", 7, 19), Frame("_start", 3, 0) } } },
		};
		resolver.RebindDocumentIndexes(current, new FileTable());

		var prompt = resolver.BuildDebuggerStatePrompt(new GDBExecutionState { Current = current });
		// Whitespace is stripped so the checks below hold whatever indentation or line breaks the
		// prompt uses.
		var json = prompt.Replace(" ", "").Replace("\r", "").Replace("\n", "");

		Assert.Contains("\"state\":\"current\"", json);
		Assert.Contains("\"stopReason\":\"breakpoint-hit\"", json);
		Assert.Contains("\"function\":\"f\",\"file\":\"main.c\",\"line\":10", json);
		Assert.Contains("\"function\":\"main\",\"file\":\"main-2.c\",\"line\":20", json);
		// The _start frame's file ID 3 has no path in the table, so only its index and function
		// are expected.
		Assert.Contains("{\"index\":2,\"function\":\"_start\"}", json);
		Assert.True(resolver.HasLineBreakpoint(new DocumentPath("/src/a/main.c"), 19));

		var locations = new HashSet<ZalmeZa.Debugging.DebuggerSourceLocation>();
		resolver.CollectSourceLocations(current, locations, true);
		Assert.Equal(new[] { new ZalmeZa.Debugging.DebuggerSourceLocation(new DocumentPath("/src/b/main.c"), 10) }, locations);
	}

	[Fact]
	public void MemoryChunkListsEachElementAtItsAddressAndMarksThoseBeyondTheData()
	{
		var serializer = new DebugStateSerializer.MemoryChunkSerializer();
		var data = new ConstrainedData { Data = new byte[] { 1, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 9, 9 } };
		serializer.WriteMemoryChunk(3, DebuggerRequests.StepRequest.StepGranularity.Function, 3, data);
		var json = serializer.GetOutput().Replace(" ", "").Replace("\r", "").Replace("\n", "");

		Assert.Contains("\"recordedMemoryChunkId\":3", json);
		Assert.Contains("{\"index\":0,\"value\":\"1\",\"hexValue\":\"0x00000001\"}", json);
		// The ten bytes are read as four-byte little-endian values: 1,0,0,0 gives 1 and four 0xFF
		// bytes give -1. The two bytes left cannot fill a third element, so it is unavailable and
		// has no hex value.
		Assert.Contains("{\"index\":1,\"value\":\"-1\",\"hexValue\":\"0xFFFFFFFF\"}", json);
		Assert.Contains("{\"index\":2,\"value\":\"<unavailable>\"}", json);
	}
}
