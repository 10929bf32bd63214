/*
 * Defines the activation reasons for Project Reports: two project-load cases, split by whether
 * reports already exist, and a report-created case.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VisualGDB.Backend;
using ZalmeZa.GUI;
using VisualGDB.Backend.Subsystems;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using MeldeTia;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using Microsoft.VisualStudio.Text.Formatting;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReason("Project Reports", ActivationReasonFlags.None)]
	public enum ProjectReportsActivationReason
	{
		/// <summary>
		/// The two load reasons differ only in whether the project already has reports, so each
		/// case can carry its own setting; both are delayed by default.
		/// </summary>
		[ActivationReason("Project Loaded (has no reports)", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoadedWithoutReports,
		[ActivationReason("Project Loaded (has reports)", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoadedWithReports,
		/// <summary>
		/// ReportCreated carries no default flag, unlike both load reasons above it.
		/// </summary>
		[ActivationReason("Report Created", ActivationReasonFlags.None)]
		ReportCreated
	}
}
