using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using BSPEngine;
using BSPEngine.BSPGen;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using MeldeTia.Logging;
using DravidorDevCore.Serialization;
using DravidorDevCore.ToolWindows;
using DravidorDevCore.ToolWindows.CMake.Configurator;
using DravidorDevCore.ManagedCommands;
using DravidorDevCore.ProjectGen;
using EnvDTE;
using GardaTec.Abstractions;
using GardaTec.Extensions;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using MeldeTia.WPFUtils.DialogBox;
using ZalmeZa.GUI;
using VisualGDBExpressions;
using MeldeTia;
using MeldeTia;
using System.Web;
using DravidorDevCore.FontProvider;
using System.ComponentModel.Composition;
using MeldeTia.WPFUtils;
using System.Security.Cryptography;
using DravidorDevCore.Toolchains.NVStudio;
using MeldeTia.StackV2;
using MeldeTia.Varexp;
using System.Windows.Automation.Peers.AutomationPeerSearchService;
using System.Windows.Media.Animation;
using DravidorDevCore.Windows11;
using System.Windows.Automation;

namespace VisualGDB.Add_In.Tool_Windows
{
	/// <summary>
	/// Activation reasons for the Profiler tool window. The group itself carries no default flags.
	/// </summary>
	[ActivationReason("Profiler", ActivationReasonFlags.None)]
	public enum ProfilerActivationReason
	{
		/// <summary>
		/// Uses the same attribute and flags as the SSH Console and Chronometer debug-session
		/// reasons.
		/// </summary>
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarted,
	}

}
