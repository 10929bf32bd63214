/*
 * Defines a tool window, identified by its GUID attribute, that builds a diagnostics control when
 * first needed and shows it under a fixed caption.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.VSPackage;

namespace VisualGDB.VSPackage
{
    [Guid("F8DF89F6-1517-4CEE-A6D6-3922C39F3D74")]
    public class DiagnosticsToolWindow : FrameworkControlToolWindow<DiagnosticsToolControl>
    {
		public DiagnosticsToolWindow()
			: base(()=>new DiagnosticsToolControl(), ToolWindowImage.Console, "VisualGDB diagnostics")
		{
		}
	}
}
