using System;
using System.Threading;
using VisualGDBExtensibility;
using ZalmeZa.Building;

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

	/// <summary>
	/// Cleaning a project that builds into a directory of its own: the directory is deleted; false
	/// (with the reason in the project's output) when it cannot be.
	/// </summary>
	protected static bool DeleteBuildDirectory(PathSegments context, string directory)
	{
		try
		{
			if (System.IO.Directory.Exists(directory))
			{
				context.ReportLine("Deleting " + directory + "...", OutputLineType.Raw);
				System.IO.Directory.Delete(directory, true);
			}
			return true;
		}
		catch (Exception ex)
		{
			context.ReportLine(ex.Message, OutputLineType.Error);
			return false;
		}
	}

	public IMakeFileUpdater CreateMakeFileUpdater(string makefile) => null;

	public virtual void Dispose()
	{
	}
}
