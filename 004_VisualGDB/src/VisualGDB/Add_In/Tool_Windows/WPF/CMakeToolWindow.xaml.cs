/*
 * Defines the Chronometer activation reason set, labelled with ActivationReason, whose single
 * member is tied to the debug-session-starting trigger.
 */
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Settings;
using GardaTec.Abstractions;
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
using System.Windows.Threading;
using System.Web;
using System.Windows.Forms;
using BSPEngine;
using EnvDTE;
using System.Security.Cryptography;
using VisualGDBExtensibility;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReason("Chronometer", ActivationReasonFlags.None)]
	public enum ChronometerActivationReason
	{
		/// <summary>
		/// ImplicitByDefault marks this member as implicit by default, while the set-level flag is
		/// None.
		/// </summary>
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarted
	}
}
