using System.Windows;
using System.Windows.Controls;
using MeldeTia.WPFUtils;
using DravidorDevCore.CMake;
using DravidorDevCore.ProjectGen;
using DravidorDevCore;
using MeldeTia.Settings;
using GardaTec.Abstractions;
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
using DravidorDevCore.Serialization;
using System.Timers;
using System.Windows.Threading;
using System.Web;
using DravidorDevCore.ToolWindows;
using System.Windows.Forms;
using BSPEngine;
using EnvDTE;
using System.Security.Cryptography;
using VisualGDBExtensibility;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Activation reasons for the Chronometer tool window. The group flags are None.
	/// </summary>
	[ActivationReason("Chronometer", ActivationReasonFlags.None)]
	public enum ChronometerActivationReason
	{
		/// <summary>
		/// Debug-session start with ImplicitByDefault, which matches the Profiler reason rather
		/// than the CMake Debugger one.
		/// </summary>
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarted
	}
}
