/*
 * Declares tool window panes, each with a fixed Guid and a base constructor that gets a factory
 * for its content, an image and a caption. The panes keep no state of their own: each content
 * object comes from the factory lambda, which runs only when the base class calls it. Three bases
 * appear here. FrameworkControlToolWindow takes the WPF controls, PortableToolWindow takes
 * portable controllers and an extra flag, and KeyboardPreviewToolWindow hosts the PIO debugger,
 * whose control implements IKeyboardPreviewControl.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.WPF.IntegrationTests;

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// The Guid is how the Visual Studio shell tells this tool window type apart. It must stay
    /// unique among the package's windows.
    /// </summary>
    [Guid("9A7C72E4-573B-4039-9473-E09CA6E9174B")]
    public class EmbeddedIntegrationTestToolWindow : FrameworkControlToolWindow<IntegrationTestStatusToolControl>
    {
		public EmbeddedIntegrationTestToolWindow()
			: base(()=>new IntegrationTestStatusToolControl(), ToolWindowImage.Editor, "Integration Tests")
		{
		}
	}
}

namespace VisualGDB.VSPackage
{
    [Guid("1DE905C4-AD05-4731-9FA6-BEA5836E8AF9")]
    public class ChronometerToolWindow : FrameworkControlToolWindow<ChronometerToolControl>
    {
        public ChronometerToolWindow()
            : base(() => new ChronometerToolControl(), ToolWindowImage.Editor, "Chronometer")
        {
        }
    }

    [Guid("496D1B35-6384-463F-9239-4AB3186558DC")]
    public class CodeCoverageToolWindow : FrameworkControlToolWindow<CoverageReportsToolControl>
    {
        public CodeCoverageToolWindow()
            : base(() => new CoverageReportsToolControl(), ToolWindowImage.MongoConfigServer, "Code Coverage (VisualGDB)")
        {
        }
    }

    [Guid("24FC7027-F2BC-4602-803C-5D6B4BEC69E0")]
    public class LiveTracingToolWindow : FrameworkControlToolWindow<LiveTracingToolControl>
    {
        public LiveTracingToolWindow()
            : base(() => new LiveTracingToolControl(), ToolWindowImage.MongoConfigServer, "Live Tracing")
        {
        }
    }

    [Guid("905236A9-3ED5-40F8-9509-CE88D2812A49")]
    public class CMakeDebuggerToolWindow : FrameworkControlToolWindow<CMakeDebugToolControl>
    {
		public CMakeDebuggerToolWindow()
		    : base(()=>new CMakeDebugToolControl(), ToolWindowImage.Console, "CMake Debug")
		{
		}
	}

    [Guid("21DB1300-DAE0-4333-8527-DEF94A6045B3")]
    public class XSCTSessionToolWindow : PortableToolWindow<VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl>
    {
		public XSCTSessionToolWindow()
		    : base(DoCreateWindow, ToolWindowImage.Console, "XSCT Session", false)
		{
		}

	    /// <summary>
	    /// Passed to the base as a method group. The controller is built from the core's services
	    /// each time this runs, not when the pane itself is constructed.
	    /// </summary>
	    private static VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl DoCreateWindow()
	    {
	        return new VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl(AppHost.Core.GetServices());
	    }
	}

	
    [Guid("D0D3CE1A-A9DB-4161-A4D7-F06133E7C315")]
    public class PIODebuggerToolWindow : KeyboardPreviewToolWindow<VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl>
    {
	    /// <summary>
	    /// PIODebuggerToolControl implements IKeyboardPreviewControl, which this base expects. The
	    /// control shows no PIO state until a session is passed to its AttachDebugSession.
	    /// </summary>
	    public PIODebuggerToolWindow() : base(() => new VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl(), ToolWindowImage.CodeClass, "PIO Debugger")
	    {
	    }
	}
}
