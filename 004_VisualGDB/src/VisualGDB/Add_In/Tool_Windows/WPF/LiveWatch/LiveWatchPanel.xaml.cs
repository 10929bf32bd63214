/*
 * Declares enums for the Live Watch window. It may be activated by a debug session starting with
 * or without existing watches, both implicit by default, or by a live watch being added. The view
 * shows either all globals, specific variables or a custom set, and the status icon shows live,
 * paused or updating.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VisualGDBExtensibility.LiveWatch;
using VisualGDB.Add_In.Tool_Windows.WPF.LiveWatch;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;
using ZalmeZa.Commands;
using ZalmeZa;
using VisualGDBExtensibilityLiveWatch = VisualGDBExtensibility.LiveWatch;
using System.Management;
namespace VisualGDB.Add_In.Tool_Windows.WPF.LiveWatch
{
	[ActivationReasonInfo("Live Watch", ActivationReasonFlags.None)]
	public enum LiveWatchActivationReason
	{
		[ActivationReasonInfo("Debug Session Starting (has existing watches)", ActivationReasonFlags.ImplicitByDefault)]
		SessionStartingWithVariables,
		[ActivationReasonInfo("Debug Session Starting (no existing watches)", ActivationReasonFlags.ImplicitByDefault)]
		SessionStartingWithNoVariables,
		[ActivationReasonInfo("Live Watch Added", ActivationReasonFlags.None)]
		LiveWatchAdded,
	}

	public enum LiveWatchViewMode
	{
		AllGlobals,
		SpecificVariables,
		Custom,
	}

	public enum StatusIconType
	{
		Live,
		Paused,
		Updating,
	}
}
