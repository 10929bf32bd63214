/*
 * Tool windows identified to the IDE by GUID. The Code Explorer and tracing windows hand
 * FrameworkControlToolWindow a factory lambda for their control. The terminal and AI windows hand
 * PortableToolWindow a static factory that builds a model. The three AI windows all take their
 * engine from ProvideAIEngine, which throws until AppHost has one, so they cannot be built before
 * then.
 */
using Microsoft.VisualStudio.Shell;
using System;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows;
using System.ComponentModel.Design;

namespace VisualGDB.VSPackage {
	/// <summary>
	/// The GUID is the window's identity to the IDE, so each window class has its own.
	/// </summary>
	[System.Runtime.InteropServices.Guid("0E9DF10D-DC1E-467A-B5D3-EF1F322B7203")]
    public class CodeExplorerDetailsToolWindow :FrameworkControlToolWindow<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerDetailsToolControl>
    {
        /// <summary>
        /// Passes a factory and not a control instance, which leaves building the control to the
        /// base class.
        /// </summary>
        public CodeExplorerDetailsToolWindow()
            : base(() => new VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerDetailsToolControl(), ToolWindowImage.CodeExplorer, "Code Explorer Details")
        {
        }
    }

    /// <summary>
    /// Both tracing windows use the Tracing image with different controls.
    /// </summary>
    [System.Runtime.InteropServices.Guid("8B750D3D-810A-4E1D-8368-79CF7EEE850E")]
    public class TracepointListWindow : FrameworkControlToolWindow<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TracePointsToolControl> {
        public TracepointListWindow() 
            : base(() => new VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TracePointsToolControl(), ToolWindowImage.Tracing, "Tracepoints") {
		}
	}

	[System.Runtime.InteropServices.Guid("344F2A81-9FAE-4561-B40B-0D8011EB2163")]
	public class TraceDataWindow : FrameworkControlToolWindow<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TraceDataToolControl> {
		public TraceDataWindow()
			: base(() => new VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TraceDataToolControl(), ToolWindowImage.Tracing, "Trace Data") {
		}
	}
    [System.Runtime.InteropServices.Guid("302FE449-5DBD-4666-A2BD-20A38D2E8B4E")]
    public class SmartTerminalToolWindowObject : PortableToolWindow<GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl>
    {
        /// <summary>
        /// The factory is a method group. Each call gives the model a new PackageTerminalTarget
        /// along with the core services and the GUI service.
        /// </summary>
        public SmartTerminalToolWindowObject() : base(DoCreateWindow, ToolWindowImage.Terminal, "Smart Terminal", true)
        {
        }

        static GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl DoCreateWindow()
        {
            return new GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl(new PackageTerminalTarget(), AppHost.Core.GetServices(), AppHost.GUIService);
        }
    }

    [System.Runtime.InteropServices.Guid("67D729E3-B8D1-452A-BC57-6663E3F7E2FE")]
    public class AISessionToolWindowObject : PortableToolWindow<ObroVex.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl>
    {
        /// <summary>
        /// Shared by all three AI windows. A null AppHost.Instance or a null
        /// ProjectPropertiesSource ends in the same exception.
        /// </summary>
        internal static AIEngine ProvideAIEngine()
        {
            var engine = AppHost.Instance?.ProjectPropertiesSource;
            if (engine == null)
                throw new Exception("AI engine has not been initialized");

            return engine;
        }
        
        public AISessionToolWindowObject()
            : base(DoCreateWindow, ToolWindowImage.Terminal, "AI Session", true)
        {
        }

        static ObroVex.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl DoCreateWindow()
        {
            // Only the window's Model reaches the base class. The window object that built it is
            // not kept here.
            return new ObroVex.GUI.ToolWindows.AdvancedLinearSessionWindow(ProvideAIEngine()).Model;
        }
    }

    [System.Runtime.InteropServices.Guid("DD477880-ECD0-4436-9E6F-202B6195F524")]
    public class AIDiagnosticsToolWindowObject : PortableToolWindow<ObroVex.GUI.ToolWindows.AIDiagnosticsToolWindow.ViewModel>
    {
        /// <summary>
        /// The AI windows reuse the Terminal image.
        /// </summary>
        public AIDiagnosticsToolWindowObject()
            : base(DoCreateWindow, ToolWindowImage.Terminal, "AI Diagnostics", true)
        {
        }

        static ObroVex.GUI.ToolWindows.AIDiagnosticsToolWindow.ViewModel DoCreateWindow()
        {
            // Fails with the same exception as the AI session window when no engine is present.
            return new ObroVex.GUI.ToolWindows.AIDiagnosticsToolWindow(AISessionToolWindowObject.ProvideAIEngine()).Model;
        }
    }

    [System.Runtime.InteropServices.Guid("270FEFD0-7F6A-4570-93D8-514E31541B3C")]
    public class AIContextToolWindowObject : PortableToolWindow<ObroVex.GUI.ToolWindows.ContextFineTuningWindow.ModelImpl>
    {
        public AIContextToolWindowObject()
            : base(DoCreateWindow, ToolWindowImage.Terminal, "AI Context", true)
        {
        }

        static ObroVex.GUI.ToolWindows.ContextFineTuningWindow.ModelImpl DoCreateWindow()
        {
            // The context window is built on the same engine lookup and returns only its Model.
            return new ObroVex.GUI.ToolWindows.ContextFineTuningWindow(AISessionToolWindowObject.ProvideAIEngine()).Model;
        }
    }
}
