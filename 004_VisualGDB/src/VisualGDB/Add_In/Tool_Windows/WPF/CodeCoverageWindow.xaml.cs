/*
 * Defines the Code Coverage activation reason set; its one member fires when a project loads
 * rather than when a debug session starts.
 */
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
using System.Windows.Forms;
using BSPEngine;
using EnvDTE;
using System.Security.Cryptography;
using VisualGDBExtensibility;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReason("Code Coverage", ActivationReasonFlags.None)]
	public enum CodeCoverageActivationReason
	{
		/// <summary>
		/// The member has its own ActivationReason label, and DelayedByDefault marks it as delayed
		/// by default rather than implicit.
		/// </summary>
		[ActivationReason("Project Loaded", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoaded
	}
}
