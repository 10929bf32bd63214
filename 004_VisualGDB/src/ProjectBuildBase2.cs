using System;
using System.Threading;
using VisualGDBExtensibility;

/// <summary>
/// The build steps of a project that its own code builds and cleans (the Vitis workspace builder)
/// rather than a makefile that VisualGDB keeps up to date: Build and Clean run BuildProject and
/// CleanProject; no sources or makefiles are updated.
/// </summary>
internal abstract class ProjectBuildBase2 : IBuildSubsystemSupport
{
	public abstract bool BuildProject(bool rebuild, EventWaitHandle cancelEvent);

	public abstract bool CleanProject(EventWaitHandle cancelEvent);

	public bool Build(bool rebuild, EventWaitHandle cancelEvent) => BuildProject(rebuild, cancelEvent);

	public bool Clean(EventWaitHandle cancelEvent) => CleanProject(cancelEvent);

	public bool ShouldUpdateSources => false;

	public IMakeFileUpdater CreateMakeFileUpdater(string makefile) => null;

	public virtual void Dispose()
	{
	}
}
