/*
 * Acts as a build subsystem that does no work: Build and Clean report success at once without
 * looking at the cancel event, sources are never updated, and no makefile updater is created.
 */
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

	public bool Build(bool rebuild, EventWaitHandle cancelEvent)
	{
		return true;
	}

	public bool Clean(EventWaitHandle cancelEvent)
	{
		return true;
	}

	public void Dispose()
	{
	}

	public bool ShouldUpdateSources => false;

	public IMakeFileUpdater CreateMakeFileUpdater(string makefile)
	{
		return null;
	}
}
