using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VisualGDBExtensibility.LiveWatch;
using VisualGDB.Add_In.Tool_Windows.WPF.LiveWatch;
using MeldeTia.Tools;
using MeldeTia.Tools.MathEngine;
using VisualGDBExtensibility;
using VisualGDB.WPF.Settings;
using VisualGDB.VisualGDBUserPreferences;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;
using VisualGDBCore.Internals;
using ZalmeZa.Commands;
using VisualGDBExtensibility.Interop;
using VisualGDBCore;
using ZalmeZa;
using VisualGDBExtensibility.CMSIS;
using VisualGDBCore.Settings.WPF;
using VisualGDBExtensibility.BSP;
using VisualGDBCore.Embedded;
using VisualGDB.WPF.CrashReporting;
using VisualGDBExtensibilityLiveWatch = VisualGDBExtensibility.LiveWatch;
using VisualGDBCore.Embedded.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.Base;
using GalleRio.Plugin;
using VisualGDBExpressions;
using System.Management;
using VisualGDBCore.Embedded.WPF;
using SinguloTimelineControl;
using VisualGDB.WPF.DragAndDrop;
using VisualGDBCore.Embedded.Tool_Windows.WPF.LiveWatch;
using GalleRio.GUI22;
namespace VisualGDB.Add_In.Tool_Windows.WPF.LiveWatch
{
	/// <summary>
	/// Activation reasons for the live watch window, split by whether watches already exist at
	/// session start.
	/// </summary>
	[ActivationReasonInfo("Live Watch", ActivationReasonFlags.None)]
	public enum LiveWatchActivationReason
	{
		[ActivationReasonInfo("Debug Session Starting (has existing watches)", ActivationReasonFlags.UpdateContentsIfActive)]
		SessionStartingWithVariables,
		/// <summary>
		/// Both session-start reasons only refresh an already visible window instead of opening it.
		/// </summary>
		[ActivationReasonInfo("Debug Session Starting (no existing watches)", ActivationReasonFlags.UpdateContentsIfActive)]
		SessionStartingWithNoVariables,
		[ActivationReasonInfo("Live Watch Added", ActivationReasonFlags.None)]
		LiveWatchAdded,
	}

	/// <summary>
	/// Selects which variables the live watch panel lists.
	/// </summary>
	public enum LiveWatchViewMode
	{
		AllGlobals,
		SpecificVariables,
		Custom,
	}

	/// <summary>
	/// State shown by the live watch status icon.
	/// </summary>
	public enum StatusIconType
	{
		Live,
		Paused,
		Updating,
	}
}
