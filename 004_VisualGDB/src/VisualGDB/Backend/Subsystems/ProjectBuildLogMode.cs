/*
 * Chooses where build output goes: the regular window, the advanced window or both, each with a
 * DisplayText label.
 */
using GardaTec;
using ZalmeZa.GUI;
using MeldeTia;

namespace VisualGDB.Backend.Subsystems
{
	public enum ProjectBuildLogMode
	{
		[DisplayText("Regular VS Build Output Window")]
		Regular,
		[DisplayText("Advanced VisualGDB Build Output Window")]
		Advanced,
		[DisplayText("Both Regular and Advanced Output Windows")]
		Both
	}
}
