using System;
using System.Windows;
using System.Windows.Controls;
using DravidorDevCore.CMake;
using DravidorDevCore.ProjectGen;
using DravidorDevCore;
using MeldeTia.Settings;
using GardaTec.Extensions;
using Microsoft.VisualStudio.Shell;
using MeldeTia.Serialization;
using Dravidor;
using MeldeTia;
using MeldeTia.DiagnosticInfo;
using GardaTec;
using ZalmeZa.GUI;
using System.Diagnostics.CommandLine;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.Win32;
using System.Media;
using DravidorDevCore.ToolWindows.CMake.Configurator;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using DravidorDevCore.Settings.Renderers;
using DravidorDevCore.Settings.Imaging;
using DravidorDevCore.Serialization;
using System.Timers;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Web;
using VisualGDB.Backend.Embedded.MemoryExplorer;
using DravidorDevCore.ToolWindows;
using MeldeTia;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Peers.AutomationPeerSearchService;
using MeldeTia.WPFUtils;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Activation reasons for the Memory Explorer tool window.
	/// </summary>
	[ActivationReason("Memory Explorer", ActivationReasonFlags.None)]
	public enum MemoryExplorerActivationReason
	{
		/// <summary>
		/// Has the same caption and DelayedByDefault flag as the Code Coverage and Code Explorer
		/// project-load reasons.
		/// </summary>
		[ActivationReason("Project Loaded", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoaded
	}

}
