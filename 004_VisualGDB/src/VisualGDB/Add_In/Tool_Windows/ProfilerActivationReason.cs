/*
 * Defines the profiler's activation reason set, labelled with ActivationReason and no set-level
 * flags; its one member is tied to the debug-session-starting trigger.
 */
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using BSPEngine;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using EnvDTE;
using GardaTec.Abstractions;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using ZalmeZa.GUI;
using MeldeTia;
using MeldeTia;
using System.Web;
using System.ComponentModel.Composition;
using System.Security.Cryptography;
using System.Windows.Media.Animation;
using System.Windows.Automation;

namespace VisualGDB.Add_In.Tool_Windows
{
	[ActivationReason("Profiler", ActivationReasonFlags.None)]
	public enum ProfilerActivationReason
	{
		/// <summary>
		/// The member is named SessionStarted but is tagged with DebugSessionStarting, and
		/// ImplicitByDefault marks it as implicit by default.
		/// </summary>
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarted,
	}

}
