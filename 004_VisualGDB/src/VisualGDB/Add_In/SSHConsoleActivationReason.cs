/*
 * Defines the activation reason set for the SSH console, labelled with ActivationReason and no
 * set-level flags; its one member is tied to the debug-session-starting trigger.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Windows;
using BSPEngine;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Dravidor;
using MeldeTia;
using GardaTec;
using GardaTec.Abstractions;
using ZalmeZa;
using ZalmeZa.GUI;
using MeldeTia;
using Microsoft.VisualStudio.PlatformUI;

namespace VisualGDB.Add_In
{
	[ActivationReason("SSH Console", ActivationReasonFlags.None)]
	public enum SSHConsoleActivationReason
	{
		/// <summary>
		/// ImplicitByDefault marks this member as implicit by default, even though the set itself
		/// carries ActivationReasonFlags.None.
		/// </summary>
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarting,
	}
}
