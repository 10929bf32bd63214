using System.Collections.Generic;
using System.Threading;
using VisualGDB.Backend.Embedded.MemoryExplorer;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// What the profile command (016 LaunchPerformanceSession) changes in a project when its program
/// lacks the relocation records that instrumenting it needs.
/// </summary>
internal partial class PathSegments
{
	/// <summary>
	/// Makes the project's configuration (and otherConfigurations, null for none) keep what the
	/// rebasing mode needs: for DetectAutomatically the linker's relocation records
	/// (Ld.EmitRelocations, as the tracing page's fix). False when the project's configuration is
	/// not open. The program has them once it is built again.
	/// </summary>
	public bool SetRebasingMode(RebasingMode mode, IEnumerable<IVCConfiguration> otherConfigurations)
	{
		if (mode != RebasingMode.DetectAutomatically)
			return false;
		return MemoryExplorerController.FixRelocationRecords(ProjectSettings.SavedFileName, null, otherConfigurations);
	}

	/// <summary>
	/// Removes the build output of the project through its build subsystem's clean step, so that
	/// the next build makes the program again; the clean stops when cancelEvent (null: the
	/// context's stop event) is set. False when the project has no build subsystem or the clean
	/// failed.
	/// </summary>
	public bool Cleanup(IProjectInfo project, EventWaitHandle cancelEvent)
	{
		using (IBuildSubsystemSupport steps = BuildSubsystemInstance?.CreateBuildSteps(this))
			return steps != null && steps.Clean(cancelEvent ?? StopEvent);
	}
}
