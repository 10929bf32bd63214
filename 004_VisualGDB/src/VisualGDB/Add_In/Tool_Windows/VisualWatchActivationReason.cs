/*
 * Lists why the Visual Watch tool window can be activated: a debug session starting with existing
 * watches (implicit by default), starting without them (delayed by default), or the user adding a
 * watch.
 */
using System.Windows.Forms;
using MeldeTia.Tools;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows
{
	[ActivationReasonInfo("Visual Watch", ActivationReasonFlags.None)]
	public enum VisualWatchActivationReason
	{
		[ActivationReasonInfo("Debug Session Starting (has existing watches)", ActivationReasonFlags.ImplicitByDefault)]
		SessionStartedWithWatches,
		[ActivationReasonInfo("Debug Session Starting (has no watches)", ActivationReasonFlags.DelayedByDefault)]
		SessionStartedWithNoWatches,
		[ActivationReasonInfo("Watch added", ActivationReasonFlags.DirectUserRequest)] WatchAdded,
	};
}
