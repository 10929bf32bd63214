using VisualGDBExpressions.DataTypes;
using LanlaLix;
using System.Windows.Threading;
using MeldeTia.Tools;
using System.Numerics;
using VisualGDB.UI.Controls.Minimal;
using VisualGDB.Common_GUI.WPF;
using GalleRio.GUI;
using VisualGDB.Interop.Dialogs.LiveWatchGraphSettingsDialog;
using SuperfantasticImageButton;
using VisualGDBExtensibility.LiveWatch;
using System.Windows;
using VisualGDB.Add_In.Tool_Windows.WPF.LiveWatch;
using ZalmeZa.Commands;
using VisualGDB.WPF.Settings;
using VisualGDBCore;
using GalleRio.Plugin;
using VisualGDB_System.Features;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Activation reasons for the live tracing window; it reacts only to a debug session starting.
	/// </summary>
	[ActivationReasonInfo("Live Tracing", ActivationReasonFlags.None)]
	public enum LiveTracingActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.None)] SessionStarted,
	}
}
