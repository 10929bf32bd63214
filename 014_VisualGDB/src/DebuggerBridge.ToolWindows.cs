/*
 * Opens and feeds the IDE's tool windows for the bridge. Each case asks a window binding in
 * commandSet to run a callback, activating the window if it is not visible, and keeps the control
 * or model that the callback receives.
 */
using System;
using GardaTec.Terminal;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.Portable.ToolWindows;

internal partial class DebuggerBridge
{
	public void ShowXsctSession(XsctSession session, bool forceActivation = false)
	{
		// Queued with EvaluateLater, so the session is attached after this call returns.
		ExtensionHost.EvaluateLater(new Action(() => commandSet.xsctSessionWindow.ExecuteIfActive(new Action<ToolWindowBinding<XSCTSessionToolControl.ControllerImpl>>(vm => vm.Model.AttachSession(session)), forceActivation)));
	}

	public object OpenToolWindow(ToolWindowKind kind)
	{
		// Set only from inside the callbacks. It stays null when a callback does not run or when
		// the kind is not listed.
		object wnd = null;
		switch (kind)
		{
			case ToolWindowKind.MemoryExplorer:
				commandSet.memoryExplorerWindow.SafelyExecute(new Action<MemoryExplorerToolControl>(w => wnd = w.Controller), ToolWindowActivationMode.ActivateIfNotVisible);
				break;
			case ToolWindowKind.Chronometer:
				commandSet.chronometerWindow.SafelyExecute(new Action<ChronometerToolControl>(w => wnd = w), ToolWindowActivationMode.ActivateIfNotVisible);
				break;
			case ToolWindowKind.CoverageReports:
				commandSet.codeCoverageWindow.SafelyExecute(new Action<CoverageReportsToolControl>(w => wnd = w), ToolWindowActivationMode.ActivateIfNotVisible);
				break;
			case ToolWindowKind.LiveTracing:
				commandSet.liveTracingWindow.SafelyExecute(new Action<LiveTracingToolControl>(w => wnd = w), ToolWindowActivationMode.ActivateIfNotVisible);
				break;
			case ToolWindowKind.LiveWatch:
				commandSet.liveWatchWindow.SafelyExecute(new Action<LiveWatchToolControl>(w => wnd = w), ToolWindowActivationMode.ActivateIfNotVisible);
				break;
			// The disassembly window comes from a shell service found by GUID through the DTE
			// service provider. CreateDisassemblyWindow is called by reflection and returns its
			// window through the out slot args[0]. This case returns the adapter directly and
			// skips the unwrap below.
			case ToolWindowKind.Disassembly:
				var tmpWnd = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)commandSet.Dte2).GetService(new Guid("C237820F-D3E3-41E5-836B-AD3E964E23AB"))
					?? throw new Exception("Failed to locate the disassembly window provider");
				var openMethod = tmpWnd.GetType().GetMethod("CreateDisassemblyWindow")
					?? throw new Exception("Failed to locate the CreateDisassemblyWindow() method");
				var args = new object[1];
				openMethod.Invoke(tmpWnd, args);
				var wrapper = new DisassemblyWindowAdapter(args[0] ?? throw new Exception("Failed to create the disassembly window"), this);
				wrapper.Show2();
				return wrapper;
			case ToolWindowKind.CodeExplorer:
				commandSet.codeExplorerWindow.SafelyExecute(new Action<CodeExplorerToolControl>(w => wnd = w), ToolWindowActivationMode.ActivateIfNotVisible);
				break;
			case ToolWindowKind.SmartTerminal:
				commandSet.smartTerminalWindow.SafelyExecute(new Action<ToolWindowBinding<SmartTerminalToolWindow.ModelImpl>>(w => wnd = w), ToolWindowActivationMode.ActivateIfNotVisible);
				break;
		}

		// A result that is a pane handle is replaced by the object it wraps.
		var pane = wnd as IPaneHandle;
		if (pane != null)
			wnd = pane.Unwrap();
		return wnd;
	}

	public void ClearAndShowErrors()
	{
		coOut?.Clear();
		coOut?.Activate3();
	}

	public void OpenTerminal(RemoteHostSettings settings, TerminalLocation location, VisualGDBProjectSettings2 prj = null)
	{
		commandSet.smartTerminalWindow.SafelyExecute(new Action<ToolWindowBinding<SmartTerminalToolWindow.ModelImpl>>((t) =>
		{
			var wrapper = t.Model;
			if (wrapper == null)
				return;
			// A home location sets the working directory, and a relative location runs its command
			// in its resolved path. Any other location starts at the remote root.
			if (location is TerminalLocation.HomeLocation home)
				wrapper.CurrentDirectory = DirectoryPaths.Resolve(settings, home.Path);
			else if (location is TerminalLocation.RelativeLocation relative)
				wrapper.StartCommand(new StartCommandRequest(relative.GetCommand(), DirectoryPaths.Resolve(settings, relative.Path), null));
			else
				wrapper.CurrentDirectory = DirectoryPaths.Resolve(settings, "/");
		}), ToolWindowActivationMode.ActivateIfNotVisible);
	}

	public IDisposable SuspendBreakpoints()
	{
		return new BreakpointSuspender(commandSet);
	}
}
