/*
 * Defines the activation reason set for the CMake debugger; its one member is tied to the
 * debug-session-starting trigger.
 */
using System.Diagnostics;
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
	[ActivationReason("CMake Debugger", ActivationReasonFlags.None)]
	public enum CMakeDebuggerActivationReason
	{
		/// <summary>
		/// Unlike the profiler and SSH console reasons, this member carries
		/// ActivationReasonFlags.None, so it is not marked implicit by default.
		/// </summary>
		[DebugSessionStarting(ActivationReasonFlags.None)]
		SessionStarted
	}
}
