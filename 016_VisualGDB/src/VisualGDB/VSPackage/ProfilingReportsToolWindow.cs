/*
 * Declares five tool windows, each tied to the shell by a GUID attribute. Four build a WPF control
 * when first needed and do nothing else: profiling reports, visual watch, live watch and code
 * explorer. The build log window goes through the keyboard-preview base. That base offers every
 * keydown to the log control first, and lets a focused smart text box consume Escape, before the
 * IDE pane handles the message. Each window's caption stays fixed unless its control raises a
 * title change.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using System.Windows;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.VSPackage;

namespace VisualGDB.VSPackage
{
    [Guid("3CFDC66F-5F6C-4AC2-A2A2-5DEB198419CE")]
    public class ProfilingReportsToolWindow : FrameworkControlToolWindow<ProjectReportsToolControl>
    {
        public ProfilingReportsToolWindow()
            : base(() => new ProjectReportsToolControl(), ToolWindowImage.Find, "Profiling/Tracing Reports")
        {
        }
    }


    [Guid("8AA01D7B-D19C-4F31-BA38-1B41234A4D0F")]
    public class VisualWatchToolWindow : FrameworkControlToolWindow<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl>
    {
		public VisualWatchToolWindow()
		    : base(()=> new VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl(), ToolWindowImage.CodeClass, "Visual Watch")
		{
		}
	}

    [Guid("B7A016C8-FD9D-4AAB-863A-8661F7949D0F")]
    public class LiveWatchToolWindow : FrameworkControlToolWindow<VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl> 
    {
        public LiveWatchToolWindow() : base(() => new VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl(), ToolWindowImage.CodeClass, "Live Watch")
        {
        }
    }

}

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// Keydowns reach this control before the base pane handles them.
    /// </summary>
    [Guid("AAF9A080-5561-4A59-B5F6-F0E0344526F4")]
    public class AdvancedBuildLogToolWindow : KeyboardPreviewToolWindow<AdvancedBuildLogToolControl> {
    	public AdvancedBuildLogToolWindow()
    	    : base(()=>new AdvancedBuildLogToolControl(), ToolWindowImage.Bookmark, "VisualGDB Build") {
    	}
    }

    [Guid("A4AA8D2A-27A6-4883-A03B-299BB9219FB4")]
    public class CodeExplorerToolWindow : FrameworkControlToolWindow<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerToolControl>
    {
		public CodeExplorerToolWindow()
		    : base(()=>new VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerToolControl(), ToolWindowImage.MongoGroup, "Code Explorer")	    
		{
		}
    }
}
