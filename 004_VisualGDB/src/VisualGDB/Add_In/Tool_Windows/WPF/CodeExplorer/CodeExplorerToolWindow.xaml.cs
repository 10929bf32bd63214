/*
 * Defines the Code Explorer activation reason set, whose single Project Loaded member is delayed
 * by default.
 */
using Microsoft.VisualStudio.Shell;
using Dravidor;
using GardaTec;
using System.Windows.Threading;
using ZalmeZa.GUI;
using BSPEngine;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	[ActivationReason("Code Explorer", ActivationReasonFlags.None)]
	public enum CodeExplorerActivationReason
	{
		[ActivationReason("Project Loaded", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoaded
	}
}
