/*
 * Adapts Visual Studio shell and DTE objects to the bridge's own interfaces: buffered output
 * panes, modeless-mode switching, text editing over an IVsTextLines buffer, solution
 * configurations, breakpoint suspension and a disassembly window driven by reflection.
 * OutputPaneWriter holds text under a lock until Flush sends it to the pane. OutputPaneScope
 * instances register with a writer, so the first scope activates the pane and the last one can
 * hide it. OutputPaneScope and BreakpointSuspender queue their Dispose work through
 * ExtensionHost.EvaluateLater instead of doing it on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF;
using ZalmeZa.Editor.Coordinates;

internal partial class DebuggerBridge
{
	/// <summary>
	/// Collects text from any thread and hands it to one Visual Studio output pane in batches. It
	/// also tracks which scopes are using the pane.
	/// </summary>
	private class OutputPaneWriter
	{
		IVsOutputWindowPane _pane;
		/// <summary>
		/// When true, the pane is hidden once the last registered scope is removed.
		/// </summary>
		readonly bool _stayUntilNotRead;
		/// <summary>
		/// Also serves as the lock object that guards the pending text between Write and Flush.
		/// </summary>
		StringBuilder _buffer = new StringBuilder();

		HashSet<OutputPaneScope> _activeBadges = new HashSet<OutputPaneScope>();

		public OutputPaneWriter(IVsOutputWindowPane pane, bool stayUntilNotRead)
		{
			_pane = pane;
			_stayUntilNotRead = stayUntilNotRead;
		}

		public void Write(string line, bool newLine)
		{
			lock (_buffer)
			{
				if (newLine)
					_buffer.AppendLine(line);
				else
					_buffer.Append(line);
			}
		}

		/// <summary>
		/// Copies and empties the buffer under the lock, then writes outside it, so writers are not
		/// blocked while the pane call runs. An empty buffer makes no pane call at all.
		/// </summary>
		public void Flush()
		{
			string buffer;

			lock (_buffer)
			{
				if (_buffer.Length == 0)
					return;
				buffer = _buffer.ToString();
				_buffer.Length = 0;
			}

			_pane.OutputString(buffer);
		}

		public void Clear()
		{
			_pane.Clear();
		}

		public void Activate3()
		{
			_pane.Activate();
		}

		public void Hide()
		{
			_pane.Hide();
		}

		/// <summary>
		/// Activates the pane for the first scope (the count goes from 0 to 1) or whenever
		/// forceActivate is set. Later scopes leave focus alone, and adding the same scope twice
		/// counts once because the set is a HashSet.
		/// </summary>
		public void AddScope(OutputPaneScope b, bool forceActivate)
		{
			_activeBadges.Add(b);
			if (_activeBadges.Count == 1 || forceActivate)
				_pane.Activate();
		}

		/// <summary>
		/// Hides the pane only when the count drops to zero and the writer was created with
		/// stayUntilNotRead. Removing a scope that is not in the set changes nothing, but it can
		/// still trigger the hide if the set is already empty.
		/// </summary>
		public void RemoveScope(OutputPaneScope outputPaneBadge)
		{
			_activeBadges.Remove(outputPaneBadge);
			if (_activeBadges.Count == 0 && _stayUntilNotRead)
				_pane.Hide();
		}
	}

	/// <summary>
	/// Switches the shell's modeless state in step with the top-level windows reported by the GUI
	/// service. It also supplies the shell's dialog owner window when the main application window
	/// is requested.
	/// </summary>
	private class ModelessModeController
	{
		readonly DebuggerBridge _integration;
		readonly IVsUIShell _idev;
		readonly IVsShell vsShell;
		/// <summary>
		/// True after EnableModeless(0) has been called without a matching EnableModeless(1), so
		/// each call is made once per focus cycle.
		/// </summary>
		bool _modelessEnabled;

		public ModelessModeController(DebuggerBridge integration)
		{
			_integration = integration;
			_idev = integration.mPackage.GetService<SVsUIShell, IVsUIShell>();
			vsShell = integration.mPackage.GetService<SVsShell, IVsShell>();

			// Only the concrete GUIService exposes LocateMainApplicationWindow, so that
			// subscription is skipped for other implementations.
			if (ExtensionHost.GetGUIService() is GUIService gs)
				gs.LocateMainApplicationWindow += OnLocateMainApplicationWindow;
			ExtensionHost.GetGUIService().OutputDebugLine += Diagnostics2.Log.Info;
			ExtensionHost.GetGUIService().OutputExceptionLog += Diagnostics2.Log.Error;
			ExtensionHost.GetGUIService().TopLevelWindowChanged += TopLevelWindowChanged;
		}

		private bool isInIDE()
		{
			return false;
		}

		/// <summary>
		/// Runs only on the UI thread. A null top-level window undoes the change if one is in
		/// effect. Bringing a window into focus applies EnableModeless(0) once and records it in
		/// _modelessEnabled, so the null-window case can reverse it with EnableModeless(1).
		/// </summary>
		private void TopLevelWindowChanged(object sender, TopLevelWindowChangedEventArgs e)
		{
			if (!_integration.IsUiThread)
				return;

			if (e.TopLevelWindow == null)
			{
				if (_modelessEnabled)
				{
					(ExtensionHost.GetGUIService() as GUIService)?.LogWindowRelatedLine("Modeless mode OFF");
					DisableModelessInGeneralCase();
				}
				return;
			}

			if (e.Operation == WindowOperation.BringIntoFocus && !_modelessEnabled)
			{
				if (!isInIDE())
				{
					(ExtensionHost.GetGUIService() as GUIService)?.LogWindowRelatedLine("Modeless mode ON");
					_idev.EnableModeless(0);
					_modelessEnabled = true;
				}
			}
		}

		private void DisableModelessInGeneralCase()
		{
			for (int i = 0; i < 5; i++)
			{
				_idev.EnableModeless(1);
				_modelessEnabled = false;
				if (!isInIDE())
					break;
			}
		}

		/// <summary>
		/// Fills the event's Window with the shell's dialog owner handle. Off the UI thread the
		/// field is left as it came.
		/// </summary>
		private void OnLocateMainApplicationWindow(object sender, LocateMainApplicationWindowEventArgs e)
		{
			if (_integration.IsUiThread)
				_idev.GetDialogOwnerHwnd(out e.Window);
		}
	}

	private partial class BuildCallbacks
	{
		private Action onBuildDone;
		private EnvDTE.DTE dte;
		private EnvDTE.BuildEvents buildEvents;

		public BuildCallbacks(EnvDTE.DTE dte, Action onBuildDone)
		{
			this.dte = dte;
			this.onBuildDone = onBuildDone;
		}
	}

	/// <summary>
	/// Implements ITextEditor over the text buffer behind an IVsTextView. Lines are zero-based
	/// buffer lines, and failing HRESULTs are turned into exceptions.
	/// </summary>
	private class TextViewEditor : ITextEditor
	{
		IVsTextView _view;
		readonly IVsTextLines _doc;
		public TextViewEditor(IVsTextView view)
		{
			this._view = view;
			this._view.GetBuffer(out _doc);
		}

		public string GetText()
		{
			return string.Join("\r\n", VsTextLinesExtensions.GetAllLines(_doc));
		}

		public string[] GetLines()
		{
			return VsTextLinesExtensions.GetAllLines(_doc);
		}

		/// <summary>
		/// Reads from column 0 up to the line's length, so the returned text excludes the line
		/// break.
		/// </summary>
		public string GetLine(int line)
		{
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_doc.GetLengthOfLine(line, out int col));
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_doc.GetLineText(line, 0, line, col, out string str));
			return str;
		}

		public void InsertLine(int v, string lineText)
		{
			LineTextHelper.InsertLines(_doc, v, new string[] { lineText }, 0, null);
		}

		/// <summary>
		/// Replaces an empty span at the end of the line, which inserts lineText just before the
		/// line break.
		/// </summary>
		public void AppendToLine(int line, string lineText)
		{
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_doc.GetLengthOfLine(line, out int col));
			var s = new SourceCoordinates(line, col);
			VsTextLinesExtensions.ReplaceText(_doc, s, s, lineText);
		}

		public void ReplaceLine(int line, string lineText)
		{
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_doc.GetLengthOfLine(line, out int col));
			VsTextLinesExtensions.ReplaceText(_doc, new SourceCoordinates(line, 0), new SourceCoordinates(line, col), lineText);
		}

		public void ReplaceLines(int offset, int count, string[] padding)
		{
			var ln = LineTextHelper.GetLineSeparator(_doc, offset) ?? "\r\n";
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_doc.GetLengthOfLine(offset + count - 1, out int len));
			VsTextLinesExtensions.ReplaceText(_doc, new SourceCoordinates(offset, 0), new SourceCoordinates(offset + count - 1, len), string.Join(ln, padding));
		}

		/// <summary>
		/// Throws if the buffer does not implement IVsPersistDocData. The save's out results are
		/// discarded.
		/// </summary>
		public void SaveDocument()
		{
			var d = _doc as IVsPersistDocData ?? throw new Exception("Failed to save open document");
			d.SaveDocData(VSSAVEFLAGS.VSSAVE_Save, out _, out _);
		}
	}

	private class SolutionConfigWrapper : ISolutionConfiguration
	{
		EnvDTE.SolutionConfiguration _wrapped;

		public SolutionConfigurationKey Identity => new SolutionConfigurationKey(_wrapped.Name, (_wrapped as EnvDTE80.SolutionConfiguration2)?.PlatformName);

		public SolutionConfigWrapper(EnvDTE.SolutionConfiguration c)
		{
			_wrapped = c;
		}

		public void Delete()
		{
			_wrapped.Delete();
		}

		public void Activate2()
		{
			_wrapped.Activate();
		}
	}

	/// <summary>
	/// Keeps a pane writer in use for its lifetime. Registration happens at once in the
	/// constructor, while activation requests and the release on Dispose are queued with
	/// ExtensionHost.EvaluateLater.
	/// </summary>
	private class OutputPaneScope : IOutputScope, IDisposable
	{
		readonly OutputPaneWriter _reader;

		public OutputPaneScope(bool forceActivate, OutputPaneWriter reader)
		{
			_reader = reader;
			_reader.AddScope(this, forceActivate);
		}

		public void RequestActivate()
		{
			ExtensionHost.EvaluateLater(new Action(ActivatePane));
		}

		public void Dispose()
		{
			ExtensionHost.EvaluateLater(new Action(FreeUp));
		}

		/// <summary>
		/// Text is only buffered here; it reaches the pane on the writer's next Flush.
		/// </summary>
		public void WriteLine(string line)
		{
			_reader.Write(line, true);
		}

		private void ActivatePane()
		{
			_reader.Activate3();
		}

		private void FreeUp()
		{
			_reader.RemoveScope(this);
		}
	}

	/// <summary>
	/// Disables every enabled breakpoint for its lifetime and re-enables exactly those on Dispose.
	/// Breakpoints that were already disabled are not touched.
	/// </summary>
	private class BreakpointSuspender : IDisposable
	{
		List<EnvDTE.Breakpoint> _breakpoints;
		bool _disposed;

		public BreakpointSuspender(IdeCommandSet h)
		{
			_breakpoints = new List<EnvDTE.Breakpoint>();
			// The disabling is deferred. If Restore has already run by then, _disposed is set and
			// nothing is disabled, so breakpoints are not switched off after the suspender is
			// gone. Errors while walking the collection are swallowed, and whatever was collected
			// up to that point is kept for Restore.
			ExtensionHost.EvaluateLater(new Action(() =>
			{
				if (_disposed)
					return;

				try
				{
					foreach (EnvDTE.Breakpoint b in h.Dte2.Debugger.Breakpoints)
					{
						if (b.Enabled)
						{
							_breakpoints.Add(b);
							b.Enabled = false;
						}
					}
				}
				catch
				{
				}
			}));
		}

		public void Dispose()
		{
			ExtensionHost.EvaluateLater(new Action(Restore));
		}

		/// <summary>
		/// Each breakpoint is re-enabled in its own try block, so one failure does not stop the
		/// rest.
		/// </summary>
		private void Restore()
		{
			_disposed = true;
			foreach (var h in _breakpoints)
			{
				try
				{
					h.Enabled = true;
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Drives a disassembly window object through reflection, calling its Show, FindCodeContext and
	/// ShowCodeContext methods by name.
	/// </summary>
	private class DisassemblyWindowAdapter : IDisassemblyWindow
	{
		IdeCommandSet commandSet;
		object window;
		readonly GdbSession DebugSession;

		/// <summary>
		/// Scans all DTE windows for a visible one with the fixed ObjectKind string.
		/// </summary>
		bool IsShown()
		{
			foreach (EnvDTE.Window w in commandSet.Dte2.Windows)
			{
				if (w.ObjectKind == "{CF577B8C-4134-11D2-83E5-00C04F9902C1}" && w.Visible)
					return true;
			}
			return false;
		}

		public DisassemblyWindowAdapter(object window, DebuggerBridge owner)
		{
			this.commandSet = owner.commandSet;
			this.window = window;
			DebugSession = owner.sessionHolder.Session ?? throw new Exception("Unable to locate the current session wrapper");
		}

		/// <summary>
		/// Does nothing if such a window is already visible; otherwise it invokes Show(int, int)
		/// with 1 and 0.
		/// </summary>
		public void Show2()
		{
			if (IsShown())
				return;
			(window.GetType().GetMethod("Show", new Type[] { typeof(int), typeof(int) }) ?? throw new Exception("Failed to find the Show() method")).Invoke(window, new object[] { 1, 0 });
		}

		/// <summary>
		/// Builds a context request for the address and passes FindCodeContext a one-element array
		/// typed from its second parameter's element type. It returns early if that call gives 0;
		/// any other result goes on to ShowCodeContext.
		/// </summary>
		public void ShowAddress(ulong address)
		{
			var cc = new ContextRequest(DebugSession, address, null, null, default(DefaultContext));
			var method = window.GetType().GetMethod("FindCodeContext") ?? throw new Exception("Failed to find the ShowCodeContext() method");
			var arr = Array.CreateInstance(method.GetParameters()[1].ParameterType.GetElementType(), 1);
			var args = new object[] { cc, arr, 1, 0 };
			if ((int)method.Invoke(window, args) == 0)
				return;
			(window.GetType().GetMethod("ShowCodeContext") ?? throw new Exception("Failed to find the ShowCodeContext() method")).Invoke(window, new object[] { cc, 1 });
		}
	}
}
