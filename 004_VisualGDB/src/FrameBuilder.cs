using System;
using System.Collections.Generic;
using System.Linq;
using static VisualGDB.TestEngine.TestReportingProtocolReader.TestFailedPacket.TestObject;

/// <summary>
/// Turns the stack of a stopped test program into the call stack of a test failure report.
/// </summary>
static class FrameBuilder
{
	/// <summary>
	/// The frames below the first skipFrames (the test framework's own code), innermost first,
	/// each with its function and the local file and line of its source where GDB knows them; a
	/// path that the project's source directory mapping does not cover is kept as GDB gave it.
	/// </summary>
	public static CallStack BuildCallStack(GdbDebugger.StackFrame2[] frames, int skipFrames, DebugLaunchContext context)
	{
		var mapping = ((ProjectContext4)context)?.Configuration?.Project?.CustomSourceDirectories;
		var locations = new List<CodeLocation>();
		foreach (var frame in frames.Skip(Math.Max(skipFrames, 0)))
		{
			string file = frame.FullName;
			if (file != null && mapping != null)
				file = mapping.GDBSourcePathToLocalSourcePath(file, context.BuildEnv, false, false) ?? file;
			locations.Add(new CodeLocation { Function = frame.ToString(), File = file, Line = frame.LineNumber });
		}
		return new CallStack(locations.ToArray());
	}
}
