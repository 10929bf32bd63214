/*
 * Subsystem and node processor that can be disposed and creates test runs.
 */
using System;
using System.Collections.Generic;
using VisualGDB.TestEngine;

internal interface IBuildTestRunner : ISubsystem, INodeProcessor, IDisposable
{
	/// <summary>
	/// Builds a snapshot source from a launch context, a test platform and a sequence of call
	/// frames.
	/// </summary>
	ISnapshotSource CreateTestRun(DebugLaunchContext context, TestFrameworkDefinition.TestPlatform platform, IEnumerable<CallFrame> frames);
}
