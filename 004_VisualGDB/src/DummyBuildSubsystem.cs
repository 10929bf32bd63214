using System;
using System.Threading;
using VisualGDBExtensibility;
using VisualGDB.Backend.Subsystems.Build;

internal class DummyBuildSubsystem : BuildActionBase, IBuildSubsystemSupport, IDisposable
{
	private DummyBuildSubsystemSettings _settings;

	public DummyBuildSubsystem(PathSegments paths, DummyBuildSubsystemSettings settings)
		: base(paths)
	{
		_settings = settings;
	}

	/// <summary>
	/// Always reports completion at once, so callers never block, even when cancel is false.
	/// </summary>
	public bool TryWait(bool cancel, EventWaitHandle waitHandle)
	{
		return true;
	}

	public bool IsSignaled(EventWaitHandle waitHandle)
	{
		return true;
	}

	public void Dispose()
	{
	}

	public bool SupportsParallelBuild => false;

	/// <summary>
	/// Returns null, so no makefile is ever updated.
	/// </summary>
	public IMakeFileUpdater CreateMakefileUpdater(string makefile)
	{
		return null;
	}
}
