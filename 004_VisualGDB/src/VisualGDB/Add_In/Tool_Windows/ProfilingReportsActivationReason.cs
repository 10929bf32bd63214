/*
 * Lists why the Profiling Reports tool window can be activated: a project load, delayed by
 * default, or a newly created report.
 */
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows
{
	[ActivationReasonInfo("Profiling Reports", ActivationReasonFlags.None)]
	public enum ProfilingReportsActivationReason
	{
		[ActivationReasonInfo("Project Loaded", ActivationReasonFlags.DelayedByDefault)] ProjectLoaded,
		[ActivationReasonInfo("Profiling Report Created", ActivationReasonFlags.None)] ReportCreated,
	}
}
