/*
 * Declares the package's tool windows. Each class carries the GUID that identifies the window and
 * passes its base class a factory delegate, a ToolWindowCategory and a caption. The factory builds
 * the control or model only when the base class invokes it. FrameworkControlToolWindow and
 * KeyboardPreviewToolWindow are given control types, while PortableControlToolWindow is given a
 * model or controller type plus a boolean flag. The three AI windows get their shared engine from
 * the IDE through ProvideAIEngine, which throws when the engine is missing.
 */
using EnvDTE;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.Settings;
using Microsoft.VisualStudio.Shell.TableControl;
using Microsoft.VisualStudio.Shell.TableManager;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.VCProjectEngine;
using Microsoft.Win32;
using PropertySheetSample;
using DravidorDevCommands;
using GardaTec.Core;
using Dravidor.GUI.Interfaces;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Shared.Services;
using Dravidor.GUI.Windows.Services;
using Dravidor.GUI.Windows.Shell;
using Dravidor.GUI.Windows.WPF;
using VisualGDB.Add_In;
using Dravidor.Tutorials;
using VisualGDB.Common.Graphics;
using VisualGDB.Importing;
using VisualGDB.Interfaces.Globals;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.VSPackage;
using VisualGDBSchema;
using VisualGDBSchema.Scripts;
using GardaTec;
using VisualGDB.Wizard;
using VisualGDB;
using VisualGDBSchema.Wizards;
using VisualGDB.Wizard.Custom;
using CppProjectEngine;
using CppProjectEngine.Interfaces;
using DravidorDevCommands.Progress;
using VisualGDB.GUI.Portable.ToolWindows;
using ZalmeZa.Documents;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.GUI.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using GardaTec.Terminal;
using ObroVex.GUI.ToolWindows;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VisualGDB.VSPackage
{
	[Guid("24FC7027-F2BC-4602-803C-5D6B4BEC69E0")]
	public class LiveTracingToolWindow : FrameworkControlToolWindow<Add_In.Tool_Windows.WPF.LiveTracingToolControl>
	{
		/// <summary>
		/// This constructor only hands the factory, category and caption to the base class; the
		/// control is created when the lambda is invoked.
		/// </summary>
		public LiveTracingToolWindow() : base(() => new LiveTracingToolControl(), ToolWindowCategory.GeneralButtons, "Live Tracing")
		{
		}
	}

	[Guid("905236A9-3ED5-40F8-9509-CE88D2812A49")]
	public class CMakeDebuggerToolWindow : FrameworkControlToolWindow<Add_In.Tool_Windows.WPF.CMakeDebugToolControl>
	{
		public CMakeDebuggerToolWindow() : base(() => new CMakeDebugToolControl(), ToolWindowCategory.Execution, "CMake Debug")
		{
		}
	}

	[Guid("21DB1300-DAE0-4333-8527-DEF94A6045B3")]
	public class XSCTSessionToolWindow : PortableControlToolWindow<XSCTSessionToolControl.ControllerImpl>
	{
		/// <summary>
		/// The session service from PackageServices is cast to SessionService, so a different
		/// implementation makes the factory throw InvalidCastException. This window passes false as
		/// the flag, where the Smart Terminal and AI windows pass true.
		/// </summary>
		public XSCTSessionToolWindow() : base(() => new XSCTSessionToolControl.ControllerImpl((SessionService)PackageServices.Sessions.GetSessionService()), ToolWindowCategory.Execution, "XSCT Session", false)
		{
		}
	}

	[Guid("D0D3CE1A-A9DB-4161-A4D7-F06133E7C315")]
	public class PIODebuggerToolWindow : KeyboardPreviewToolWindow<Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl>
	{
		/// <summary>
		/// Uses the keyboard-preview base, like the advanced build log window, rather than
		/// FrameworkControlToolWindow.
		/// </summary>
		public PIODebuggerToolWindow() : base(() => new PIODebuggerToolControl(), ToolWindowCategory.ReverseEngineering, "PIO Debugger")
		{
		}
	}

	[Guid("3CFDC66F-5F6C-4AC2-A2A2-5DEB198419CE")]
	public class ProfilingReportsToolWindow : FrameworkControlToolWindow<ProjectReportsToolControl>
	{
		public ProfilingReportsToolWindow() : base(() => new ProjectReportsToolControl(), ToolWindowCategory.Profiling, "Profiling/Tracing Reports")
		{
		}
	}

	[Guid("8AA01D7B-D19C-4F31-BA38-1B41234A4D0F")]
	public class VisualWatchToolWindow : FrameworkControlToolWindow<VisualWatchToolControl>
	{
		public VisualWatchToolWindow() : base(() => new VisualWatchToolControl(), ToolWindowCategory.ReverseEngineering, "Visual Watch")
		{
		}
	}

	[Guid("B7A016C8-FD9D-4AAB-863A-8661F7949D0F")]
	public class LiveWatchToolWindow : FrameworkControlToolWindow<LiveWatchToolControl>
	{
		public LiveWatchToolWindow() : base(() => new LiveWatchToolControl(), ToolWindowCategory.ReverseEngineering, "Live Watch")
		{
		}
	}

	[Guid("AAF9A080-5561-4A59-B5F6-F0E0344526F4")]
	public class AdvancedBuildLogToolWindow : KeyboardPreviewToolWindow<AdvancedBuildLogToolControl>
	{
		public AdvancedBuildLogToolWindow() : base(() => new AdvancedBuildLogToolControl(), ToolWindowCategory.BuildAndOpen, "VisualGDB Build")
		{
		}
	}

	[Guid("A4AA8D2A-27A6-4883-A03B-299BB9219FB4")]
	public class CodeExplorerToolWindow : FrameworkControlToolWindow<CodeExplorerToolControl>
	{
		/// <summary>
		/// Code Explorer uses the CodeNavigation category, while its details window below uses
		/// AdditionalCPP.
		/// </summary>
		public CodeExplorerToolWindow() : base(() => new CodeExplorerToolControl(), ToolWindowCategory.CodeNavigation, "Code Explorer")
		{
		}
	}

	[Guid("0E9DF10D-DC1E-467A-B5D3-EF1F322B7203")]
	public class CodeExplorerDetailsToolWindow : FrameworkControlToolWindow<CodeExplorerDetailsToolControl>
	{
		public CodeExplorerDetailsToolWindow() : base(() => new CodeExplorerDetailsToolControl(), ToolWindowCategory.AdditionalCPP, "Code Explorer Details")
		{
		}
	}

	[Guid("8B750D3D-810A-4E1D-8368-79CF7EEE850E")]
	public class TracepointListWindow : FrameworkControlToolWindow<TracePointsToolControl>
	{
		/// <summary>
		/// Tracepoints and Trace Data share the Trace category.
		/// </summary>
		public TracepointListWindow() : base(() => new TracePointsToolControl(), ToolWindowCategory.Trace, "Tracepoints")
		{
		}
	}

	[Guid("344F2A81-9FAE-4561-B40B-0D8011EB2163")]
	public class TraceDataWindow : FrameworkControlToolWindow<TraceDataToolControl>
	{
		public TraceDataWindow() : base(() => new TraceDataToolControl(), ToolWindowCategory.Trace, "Trace Data")
		{
		}
	}

	[Guid("302FE449-5DBD-4666-A2BD-20A38D2E8B4E")]
	public class SmartTerminalToolWindowObject : PortableControlToolWindow<SmartTerminalToolWindow.ModelImpl>
	{
		/// <summary>
		/// The factory is the static DoCreateWindow method below rather than an inline lambda.
		/// </summary>
		public SmartTerminalToolWindowObject() : base(DoCreateWindow, ToolWindowCategory.SU_BinariesAndMiniDumps, "Smart Terminal", true)
		{
		}

		static SmartTerminalToolWindow.ModelImpl DoCreateWindow()
		{
			// Each call builds a fresh TerminalTarget. It passes this with the session service,
			// cast to SessionService, and the GUI service.
			return new SmartTerminalToolWindow.ModelImpl(new TerminalTarget(), (SessionService)PackageServices.Sessions.GetSessionService(), PackageServices.GetGUIService());
		}
	}

	[Guid("67D729E3-B8D1-452A-BC57-6663E3F7E2FE")]
	public class AISessionToolWindowObject : PortableControlToolWindow<AdvancedLinearSessionWindow.ModelImpl>
	{
		/// <summary>
		/// Shared by all three AI windows. The engine is resolved through the package's IDE object.
		/// A missing IDE and a missing engine both become null through the ?. chain, and either
		/// case raises the same exception instead of creating a window without an engine.
		/// </summary>
		internal static AIEngine ProvideAIEngine()
		{
			var aiEngine = PackageServices.Package.GetIDE()?.GetAIEngine();
			if (aiEngine == null)
				throw new Exception("AI engine has not been initialized");
			return aiEngine;
		}

		public AISessionToolWindowObject() : base(DoCreateWindow, ToolWindowCategory.SU_BinariesAndMiniDumps, "AI Session", true)
		{
		}

		static AdvancedLinearSessionWindow.ModelImpl DoCreateWindow()
		{
			// The window object is constructed only to get its Model, which is the type the
			// portable tool window hosts.
			return new AdvancedLinearSessionWindow(ProvideAIEngine()).Model;
		}
	}

	[Guid("DD477880-ECD0-4436-9E6F-202B6195F524")]
	public class AIDiagnosticsToolWindowObject : PortableControlToolWindow<AIDiagnosticsToolWindow.ViewModel>
	{
		public AIDiagnosticsToolWindowObject() : base(DoCreateWindow, ToolWindowCategory.SU_BinariesAndMiniDumps, "AI Diagnostics", true)
		{
		}

		static AIDiagnosticsToolWindow.ViewModel DoCreateWindow()
		{
			// Follows the AI session pattern: the window is built around the shared engine and
			// only its model is returned.
			return new AIDiagnosticsToolWindow(AISessionToolWindowObject.ProvideAIEngine()).Model;
		}

	}

	[Guid("270FEFD0-7F6A-4570-93D8-514E31541B3C")]
	public class AIContextToolWindowObject : PortableControlToolWindow<ContextFineTuningWindow.ModelImpl>
	{
		public AIContextToolWindowObject() : base(DoCreateWindow, ToolWindowCategory.SU_BinariesAndMiniDumps, "AI Context", true)
		{
		}

		static ContextFineTuningWindow.ModelImpl DoCreateWindow()
		{
			// Likewise returns only the model of a ContextFineTuningWindow built on the shared
			// engine.
			return new ContextFineTuningWindow(AISessionToolWindowObject.ProvideAIEngine()).Model;
		}
	}
}
