/*
 * Declares how project reports are found and started. A locator names its report kind, checks
 * whether a BuildTarget3 project has reports, and lists them with their directory. It also exposes
 * a start command, which carries text and an icon and runs against a project.
 */
using System.ComponentModel.Composition.Hosting;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics.Contracts;
using BSPEngine;
using MeldeTia.Settings;
using MeldeTia;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Web;
using System.Security;
using System.Windows;
using VisualGDB.Backend;
using System.Windows.Threading;
using VisualGDB.Backend.Qemu;
using System.Diagnostics.Contracts;
using System.Windows.Media.Animation;
using MeldeTia;
using VirtualMachineController;
using System.Reflection.Emit;
using Microsoft.VisualStudio.RpcContracts.FileSystem;
using System.Security.Claims;
using GardaTec;
using Microsoft.Win32;
using System.CodeDom.Compiler;
using ZalmeZa.GUI;
using GardaTec;
using System.Windows.Media.TextFormatting;
using System.Management;
using Dravidor;
using ZalmeZa;
using System.Windows.Controls.Primitives;
using System.Timers;
using BSPEngine;

namespace VisualGDB.Backend
{
	public interface IProjectReportLocator
	{
		string ReportKind { get; }
		/// <summary>
		/// The report directory is returned through an out parameter together with the array, so
		/// callers get both from one call.
		/// </summary>
		ProjectReportFileInfo[] GetReportsForProject(BuildTarget3 project, out string reportDir);
		IStartSessionCommand StartCommand { get; }
		/// <summary>
		/// A yes/no check that is separate from GetReportsForProject, which also produces the file
		/// list and directory.
		/// </summary>
		bool HasReportsForProject(BuildTarget3 project);
	}

	public interface IStartSessionCommand
	{
		string Text {get;}
		ProjectReportType Icon {get;}
		void Run(BuildTarget3 project);
	}

}
