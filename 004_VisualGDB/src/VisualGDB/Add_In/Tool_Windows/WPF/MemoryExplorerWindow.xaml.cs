/*
 * Defines the Memory Explorer activation reason set; its one member fires on project load instead
 * of on a debug session.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Settings;
using Microsoft.VisualStudio.Shell;
using Dravidor;
using MeldeTia;
using GardaTec;
using ZalmeZa.GUI;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.Win32;
using System.Media;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using System.Timers;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Web;
using MeldeTia;
using System.Windows.Automation.Peers;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReason("Memory Explorer", ActivationReasonFlags.None)]
	public enum MemoryExplorerActivationReason
	{
		/// <summary>
		/// Has the same label and DelayedByDefault flag as the Code Coverage and Code Explorer
		/// project-load reasons.
		/// </summary>
		[ActivationReason("Project Loaded", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoaded
	}

}
