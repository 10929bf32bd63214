/*
 * Declares a single activation reason for the Live Tracing window, a debug session starting,
 * tagged with DebugSessionStarting and no extra flags.
 */
using LanlaLix;
using System.Windows.Threading;
using MeldeTia.Tools;
using System.Numerics;
using VisualGDB.Common_GUI.WPF;
using GalleRio.GUI;
using VisualGDBExtensibility.LiveWatch;
using System.Windows;
using VisualGDB.Add_In.Tool_Windows.WPF.LiveWatch;
using ZalmeZa.Commands;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReasonInfo("Live Tracing", ActivationReasonFlags.None)]
	public enum LiveTracingActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.None)] SessionStarted,
	}
}
