/*
 * Routes editor commands for one code view to a source-file backend (service.Host.Extension) and
 * falls back to the base view filter when the backend is absent or declines. Keystrokes reach
 * HandlePreExec first (Return, Tab, typed characters, F1). Other commands go through
 * QueryCommandStatus and ExecCommand, which runs inside a scope pushed on service.Scopes.
 * HandlePostExec then reads that scope to replay characters, reformat pasted text and run pending
 * FormatOnCommit actions. Snippet insertion is driven by ExpansionSession, an IVsExpansionClient
 * held in expansionSession, which is disposed and replaced on each new insertion and disposed
 * again on Close. Pending actions in service.tipData are taken with Interlocked.Exchange, so each
 * one runs at most once.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor;
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Text;
using Task = System.Threading.Tasks.Task;
using ZalmeZa.Editor.Coordinates;
using System.Runtime.InteropServices;
using MSXML;

internal partial class SnippetViewFilter : ViewFilter
{
	/// <summary>
	/// Command id within ExtensionCommandSetGuid that both QueryCommandStatus and ExecCommand route
	/// to the AddToCodeMap expansion.
	/// </summary>
	const int CF_SNIPPET = 22036;
	/// <summary>
	/// Flag bit tested by GetWordExtent to request an expression-sized span; GetDataTipText passes
	/// it when asking for the expression under the mouse.
	/// </summary>
	const uint WORDEXT_FINDEXPRESSION = 8;
	public readonly CodeSource service;
	/// <summary>
	/// When true, typing a brace or parenthesis over a selection wraps or unwraps it through
	/// SurroundSelection instead of replacing the text.
	/// </summary>
	private bool enableBraceSurround;
	public readonly TextViewEditor viewContext;
	/// <summary>
	/// Set the first time QueryCommandStatus sees the CF_SNIPPET query; after that, the custom code
	/// map command reports no flags while code maps are disabled.
	/// </summary>
	private bool snippetCommandQueried;
	/// <summary>
	/// Cached expansion manager, filled lazily by the VsExpansionManager property.
	/// </summary>
	private IVsExpansionManager m_VsCompletionManager;
	/// <summary>
	/// Current snippet session. Insert Snippet, Surround With and ExpansionAction.Run replace it;
	/// HandlePreExec uses it for Return, Tab and BackTab; Close disposes it.
	/// </summary>
	private ExpansionSession expansionSession;

	/// <summary>
	/// Raised on F1Help; a handler that sets Handled stops the default help command.
	/// </summary>
	public event EventHandler<BufferEventArgs> ExpansionRequested;

	/// <summary>
	/// Throws if the manager's source is not a CodeSource; the view registers itself in the host
	/// registry, and Close unregisters it.
	/// </summary>
	public SnippetViewFilter(CodeWindowManager manager, IVsTextView view, bool enableBraceSurround)
		: base(manager, view)
	{
		this.enableBraceSurround = enableBraceSurround;
		service = manager.Source as CodeSource ?? throw new InvalidOperationException("Incompatible source object");
		service.Host.viewRegistry.Register(this);
		viewContext = new TextViewEditor(this);
	}

	private static void swap(ref int a, ref int b)
	{
		int tmp = a;
		a = b;
		b = tmp;
	}

	/// <summary>
	/// The command group GUID comes from the GUID attribute of the enum type, so
	/// execCmd(VSStd97CmdID.Paste) targets the VSStd97 group. The command goes through this
	/// filter's own ExecCommand, so scope and backend handling apply to it.
	/// </summary>
	private void execCmd<TCommand>(TCommand command, IntPtr? args = null)
	{
		Guid guid = typeof(TCommand).GUID;
		ExecCommand(ref guid, Convert.ToUInt32(command), 0, args ?? IntPtr.Zero, IntPtr.Zero);
	}

	/// <summary>
	/// Passed as the callback to the backend context menu so that the menu can fall back to a
	/// normal paste.
	/// </summary>
	private void ExecutePaste()
	{
		execCmd(VSConstants.VSStd97CmdID.Paste, default(IntPtr?));
	}

	/// <summary>
	/// Null when there is no service; backend calls receive whatever this yields.
	/// </summary>
	TextViewEditor CurrentEditor => service?.GetBufferInfo(TextView);

	public override void OnSetFocus(IVsTextView view)
	{
		// The dispatcher callback is queued before base handling, and the view's state event is
		// raised after it.
		service.Language.QueueDispatcherCallback(this, StateFlag.GotFocus);
		base.OnSetFocus(view);
		viewContext.RaiseStateChanged(StateFlag.GotFocus);
	}
	public override void OnKillFocus(IVsTextView text)
	{
		service.Language.QueueDispatcherCallback(this, StateFlag.LostFocus);
		base.OnKillFocus(text);
		viewContext.RaiseStateChanged(StateFlag.LostFocus);
	}

	public override bool HandlePreExec(ref Guid guidCmdGroup, uint id, uint nCmdexecopt, IntPtr args, IntPtr ptr2)
	{
		// Logging only; Complete Word is handled further down.
		if (guidCmdGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD)
			service.Language.Configuration2.DebugLogger.Log("Completion start", Constants.Info);
		bool handled = false;
		// The backend may be null, so every call on sourceFile below is guarded.
		ISourceFile sourceFile = service.Host.Extension;

		if (guidCmdGroup == VSConstants.VSStd2K)
		{
			if (id == (uint)VSConstants.VSStd2KCmdID.RETURN)
			{
				// Return ends an active snippet session instead of inserting a line break; only
				// when no session ends does the backend see '\n'.
				if (expansionSession != null && expansionSession.CancelExpansion())
					return true;
				sourceFile?.OnCharTyped(CurrentEditor, '\n', ref handled);
			}
			else if (id == (uint)VSConstants.VSStd2KCmdID.TAB)
				sourceFile?.OnCharTyped(CurrentEditor, '\t', ref handled);
			// Tab and BackTab move between snippet fields when a session exists, even after the
			// backend saw the '\t'.
			if (expansionSession != null && (id == (uint)VSConstants.VSStd2KCmdID.TAB || id == (uint)VSConstants.VSStd2KCmdID.BACKTAB))
			{
				if (expansionSession.MoveToField(id == (uint)VSConstants.VSStd2KCmdID.BACKTAB))
					return true;
			}
			// A pending InsertOnTab action consumes the Tab. Exchange clears tipData first, so a
			// second Tab cannot run the same action again.
			if (service.tipData?.kind == PendingAction.InsertOnTab && id == (uint)VSConstants.VSStd2KCmdID.TAB && sourceFile != null)
			{
				Interlocked.Exchange(ref service.tipData, null)?.Run(this);
				return true;
			}
		}
		else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID || guidCmdGroup == AlternateCommandSetGuid)
		{
			// The toolbox paste command, or command 1 of the alternate set, opens the backend
			// context menu one line below the caret; if the menu is not shown, the command falls
			// through to default handling.
			if ((guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && id == (uint)VSConstants.VSStd97CmdID.PasteNextTBXCBItem) || (guidCmdGroup == AlternateCommandSetGuid && id == 1))
			{
				if (sourceFile != null)
				{
					System.Drawing.Point pt = GetCaretScreenPosition(this.TextView);
					if (ErrorHandler.Succeeded(this.TextView.GetLineHeight(out int lineHeight)))
					{
						if (sourceFile.ShowContextMenu(new System.Drawing.Point(pt.X, pt.Y + lineHeight), new ThreadStart(ExecutePaste)))
							return true;
					}
				}
			}
			else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && id == (uint)VSConstants.VSStd97CmdID.F1Help)
			{
				// The Help command is offered to ExpansionRequested subscribers before the default
				// help.
				BufferEventArgs eventArgs = new BufferEventArgs();
				ExpansionRequested?.Invoke(this, eventArgs);
				if (eventArgs.Handled)
					return true;
			}
		}

		// Failures in character conversion or in backend handling are swallowed, so the key still
		// reaches default handling.
		try
		{
			// The typed character arrives as a native VARIANT at args. In an interactive source,
			// Complete Word returns false here and so skips base.HandlePreExec.
			if (guidCmdGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
			{
				char typedChar = Convert.ToChar(Marshal.GetObjectForNativeVariant(args));
				sourceFile?.OnCharTyped(CurrentEditor, typedChar, ref handled);
				// A wrap or unwrap replaces the typed character, so the key is reported as
				// handled.
				if (enableBraceSurround && SurroundSelection(typedChar))
					return true;
			}
			else if (guidCmdGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD && service.IsInteractive)
				return false;
		}
		catch
		{
		}

		// The backend sets handled when it consumed the key, in which case the default handling is
		// skipped.
		if (handled)
			return true;
		return base.HandlePreExec(ref guidCmdGroup, id, nCmdexecopt, args, ptr2);
	}

	/// <summary>
	/// Returns a default struct with a null hierarchy when the document is not open in a code view;
	/// its methods then report 0 or E_FAIL.
	/// </summary>
	private HierarchyCommandTarget GetHierarchyTarget()
	{
		IVsUIHierarchy hierarchy;
		uint itemId;
		IVsWindowFrame frame;
		if (VsShellUtilities.IsDocumentOpen(service.Language.Site, service.GetFilePath(), VSConstants.LOGVIEWID_Code, out hierarchy, out itemId, out frame))
			return new HierarchyCommandTarget { hierarchy = hierarchy, itemId = itemId };
		return default(HierarchyCommandTarget);
	}

	/// <summary>
	/// A return of 3 is OLECMDF_SUPPORTED | OLECMDF_ENABLED. Backend-specific checks come first,
	/// and anything unmatched falls through to the base query.
	/// </summary>
	protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint id)
	{
		ISourceFile sourceFile = service.Host.Extension;
		// This command maps to SwitchHeaderSource and is enabled only when the backend can run it
		// for the current editor.
		if (guidCmdGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && id == 35113 && sourceFile != null && sourceFile.CanExecuteExpansion(ExpansionCommand.SwitchHeaderSource, CurrentEditor))
			return 3;

		if (guidCmdGroup == VSConstants.VSStd2K)
		{
			if (id == (uint)VSConstants.VSStd2KCmdID.OPENFILE && sourceFile != null && sourceFile.CanExecuteExpansion(ExpansionCommand.OpenIncludeFile, CurrentEditor))
				return 3;
			if (id == (uint)VSConstants.VSStd2KCmdID.ECMD_LEFTCLICK)
				return 3;
			if (id == (uint)VSConstants.VSStd2KCmdID.INSERTSNIPPET || id == (uint)VSConstants.VSStd2KCmdID.SURROUNDWITH)
			{
				// Snippet commands need a backend with a non-empty language GUID, the same
				// condition ExecCommand checks before opening the insertion UI.
				if (sourceFile != null && sourceFile.LanguageGuid != Guid.Empty)
					return 3;
			}
			if (id == (uint)VSConstants.VSStd2KCmdID.RENAME && sourceFile != null && sourceFile.CanExecuteExpansion(ExpansionCommand.Rename, CurrentEditor))
				return 3;
			if (id == (uint)VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF)
				return 3;
			// A project document that supports single-file builds decides whether Compile is
			// enabled; if it declines, the query reaches the base. Otherwise the owning hierarchy
			// answers.
			if (id == (uint)VSConstants.VSStd2KCmdID.COMPILE)
			{
				string filePath = service.GetFilePath();
				BuildableDocument supportsSingleFileBuilds = service.Language.GetProjectDocument(filePath) as BuildableDocument;
				if (supportsSingleFileBuilds != null)
				{
					if (supportsSingleFileBuilds.CanBuildSourceFile(filePath, VisualGDB.ProjectEngine.SingleFileBuildMode.Compile))
						return 3;
				}
				else
					return GetHierarchyTarget().QueryStatus(ref guidCmdGroup, id);
			}
		}
		else if (guidCmdGroup == typeof(ExecCommandId).GUID)
		{
			// CodeMapFlags acts as a custom command id, and 0 means there is none.
			int customCommandId = service.Language.CodeMapFlags;
			if (customCommandId != 0 && (int)id == customCommandId)
			{
				if (snippetCommandQueried && !service.Language.IsCodeMapEnabled)
					return 0;
				if (sourceFile != null && sourceFile.CanExecuteExpansion(ExpansionCommand.AddToCodeMap, CurrentEditor))
					return 3;
				return 0;
			}
			ExecCommandId commandId = (ExecCommandId)(int)id;
			// These two ids are enabled only when a StateProvider exists; ExecCommand turns them
			// into SetUndoEnabled calls.
			if ((int)commandId == 4101 || (int)commandId == 4102)
			{
				if (service.StateProvider == null)
					return 0;
				return 3;
			}
			// Remaining commands in this group are answered wholly by the backend, with no base
			// fallback.
			if (sourceFile != null)
				return sourceFile.QueryCommandStatus(CurrentEditor, commandId);
		}

		if (guidCmdGroup == ExtensionCommandSetGuid && id == CF_SNIPPET)
		{
			snippetCommandQueried = true;
			if (sourceFile != null && sourceFile.CanExecuteExpansion(ExpansionCommand.AddToCodeMap, CurrentEditor))
				return 3;
		}
		else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
		{
			if (id == (uint)VSConstants.VSStd97CmdID.FindReferences)
				return 3;
			// GotoRef is reported as the E_FAIL HRESULT rather than a flag mask.
			if (id == (uint)VSConstants.VSStd97CmdID.GotoRef)
				return VSConstants.E_FAIL;
		}

		if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && id == (uint)VSConstants.VSStd97CmdID.PasteNextTBXCBItem && sourceFile != null)
			return 3;
		return base.QueryCommandStatus(ref guidCmdGroup, id);
	}

	private struct HierarchyCommandTarget
	{
		public IVsUIHierarchy hierarchy;
		public uint itemId;
		public int QueryStatus(ref Guid guidCmdGroup, uint id)
		{
			if (hierarchy == null)
				return 0;
			// A one-element OLECMD array; the cmdf flags the hierarchy writes back become the
			// result.
			OLECMD[] oLECMDTs = new OLECMD[] { new OLECMD { cmdID = id } };
			if (ErrorHandler.Succeeded(hierarchy.QueryStatusCommand(itemId, ref guidCmdGroup, 1, oLECMDTs, IntPtr.Zero)))
				return (int)oLECMDTs[0].cmdf;
			return 0;
		}
		public int Exec(ref Guid guidCmdGroup, uint id)
		{
			if (hierarchy == null)
				return VSConstants.E_FAIL;
			return hierarchy.ExecCommand(itemId, ref guidCmdGroup, id, 0, IntPtr.Zero, IntPtr.Zero);
		}
	}

	/// <summary>
	/// Looked up on first use. If the text manager service is missing, this returns null and the
	/// field stays null, so the lookup is tried again on the next call.
	/// </summary>
	private IVsExpansionManager VsExpansionManager
	{
		get
		{
			if (m_VsCompletionManager == null)
			{
				IVsTextManager2 svsTextManager2 = service.Language.GetService(typeof(SVsTextManager)) as IVsTextManager2;
				if (svsTextManager2 == null)
					return null;

				svsTextManager2.GetExpansionManager(out m_VsCompletionManager);
			}
			return m_VsCompletionManager;
		}
	}
	protected override int ExecCommand(ref Guid guidCmdGroup, uint id, uint nCmdexecopt, IntPtr args, IntPtr ptr2)
	{
		// Cancel goes to RaiseKeyPress only when no completion session is active; if that call
		// returns true, the command stops there.
		if (guidCmdGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.CANCEL && !service.IsCompletionSessionActive2() && service.Language.RaiseKeyPress(service))
			return 0;

		// The scope stays pushed for the whole command, so HandlePostExec can read it. A non-null
		// State means the scope already decided the result, and nothing runs.
		using (ScopeStack.IScopeHandle scope = service.Scopes.PushScope(guidCmdGroup, id, nCmdexecopt, args, ptr2, this))
		{
			if (scope.State != null)
				return (int)scope.State;

			// Undo and Redo raise the compound-edit depth here; the finally block lowers it on
			// every exit path.
			bool inCompoundEdit = false;
			if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
			{
				if (id == (uint)VSConstants.VSStd97CmdID.Undo || id == (uint)VSConstants.VSStd97CmdID.Redo)
				{
					inCompoundEdit = true;
					viewContext?.ChangeCompoundDepth(true);
				}
			}

			ISourceFile sourceFile = service.Host.Extension;

			// Backend expansion commands return 0 (S_OK) straight away, bypassing the base filter.
			if (sourceFile != null && guidCmdGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && id == 35113)
			{
				sourceFile.ExecuteExpansion(ExpansionCommand.SwitchHeaderSource, CurrentEditor, null);
				return 0;
			}

			if (guidCmdGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.OPENFILE && sourceFile != null)
			{
				sourceFile.ExecuteExpansion(ExpansionCommand.OpenIncludeFile, CurrentEditor, null);
				return 0;
			}

			if (guidCmdGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF && sourceFile != null)
			{
				service.CollapseToDefinitions();
				return 0;
			}

			if (guidCmdGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.RENAME && sourceFile != null)
			{
				sourceFile.ExecuteExpansion(ExpansionCommand.Rename, CurrentEditor, null);
				return 0;
			}

			if (guidCmdGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.COMPILE)
			{
				string filePath = service.GetFilePath();
				BuildableDocument supportsSingleFileBuilds = service.Language.GetProjectDocument(filePath) as BuildableDocument;
				if (supportsSingleFileBuilds != null)
				{
					supportsSingleFileBuilds.BuildSourceFile(filePath, VisualGDB.ProjectEngine.SingleFileBuildMode.Compile);
					return 0;
				}
				else
					return GetHierarchyTarget().Exec(ref guidCmdGroup, id);
			}

			// Needs a backend language GUID, a selection span, a buffer that supports IVsExpansion
			// and an expansion manager; if any is missing, the command falls through to base. The
			// previous session is disposed, and the new one keeps the selection span for later
			// insertion through OnItemChosen.
			if (guidCmdGroup == VSConstants.VSStd2K && (id == (uint)VSConstants.VSStd2KCmdID.INSERTSNIPPET || id == (uint)VSConstants.VSStd2KCmdID.SURROUNDWITH))
			{
				if (sourceFile != null)
				{
					Guid guid = sourceFile.LanguageGuid;
					if (guid != Guid.Empty)
					{
						IVsTextLines buffer;
						TextView.GetBuffer(out buffer);
						TextSpan[] spans = new TextSpan[1];
						if ((ErrorHandler.Succeeded(TextView.GetSelectionSpan(spans))) && buffer is IVsExpansion && VsExpansionManager != null)
						{
							if (expansionSession != null)
								expansionSession.Dispose();
							bool surround = id == (uint)VSConstants.VSStd2KCmdID.SURROUNDWITH;
							expansionSession = new ExpansionSession(service, TextView, buffer as IVsExpansion, guid, spans[0], surround);
							VsExpansionManager.InvokeInsertionUI(TextView, expansionSession, guid, null, 0, 0, null, 0, 0, surround ? "Surround With" : "Insert Snippet", null);
							return 0;
						}
					}
				}
			}
			// The extension command and the custom code-map id both run AddToCodeMap, and only
			// when a code map session exists.
			uint customCommandId = (uint)service.Language.CodeMapFlags;
			if ((guidCmdGroup == ExtensionCommandSetGuid && id == CF_SNIPPET) || (guidCmdGroup == typeof(ExecCommandId).GUID && customCommandId != 0 && id == customCommandId))
			{
				if (sourceFile != null)
				{
					GalleRio.ICodeMapProvider options = service.Language.CodeMapSession;
					if (options != null)
					{
						sourceFile.ExecuteExpansion(ExpansionCommand.AddToCodeMap, CurrentEditor, options);
						return 0;
					}
				}
			}
			// try/finally ensures the compound depth is restored and the caret is reported even
			// when a command throws.
			try
			{
				if (guidCmdGroup == typeof(ExecCommandId).GUID)
				{
					ExecCommandId commandId = ((ExecCommandId)(int)id);
					if ((int)commandId == 4101 || (int)commandId == 4102)
					{
						// Id 4102 enables undo and 4101 disables it, matching the ids enabled in
						// QueryCommandStatus.
						service.StateProvider?.SetUndoEnabled((int)commandId == 4102);
						return 0;
					}
					if (sourceFile != null)
						return sourceFile.ExecuteCommand(CurrentEditor, commandId, nCmdexecopt, args, ptr2);
				}
				else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
				{
					// Find References is passed to HandleGoto, and execution then continues to the
					// base command below.
					if (id == (uint)VSConstants.VSStd97CmdID.FindReferences)
						HandleGoto((VSConstants.VSStd97CmdID)(int)id);
				}

				if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
				{
					if (id == (uint)VSConstants.VSStd97CmdID.Copy || id == (uint)VSConstants.VSStd97CmdID.Cut)
					{
						// For Copy and Cut, backend state is saved before the base command and
						// restored after it, so the clipboard operation leaves that state as it
						// was.
						object state = null;
						if (sourceFile != null)
							sourceFile.SaveState(CurrentEditor, out state);
						int result = base.ExecCommand(ref guidCmdGroup, id, nCmdexecopt, args, ptr2);
						if (sourceFile != null)
							sourceFile.RestoreState(CurrentEditor, state);
						return result;
					}
				}

				return base.ExecCommand(ref guidCmdGroup, id, nCmdexecopt, args, ptr2);
			}
			finally
			{
				if (inCompoundEdit)
					viewContext?.ChangeCompoundDepth(false);
				// Runs after every command so that caret listeners see moves made by any command.
				viewContext?.OnCaretMoved();
			}
		}
	}
	/// <summary>
	/// Reads the scope pushed in ExecCommand: a non-zero Tag is retyped as a character through this
	/// filter, IsActive opens the member list, and SuppressInput skips base post-processing, paste
	/// formatting and FormatOnCommit.
	/// </summary>
	public override void HandlePostExec(ref Guid guidCmdGroup, uint id, uint nCmdexecopt, IntPtr args, IntPtr ptr2, bool bufferWasChanged)
	{
		ScopeStack.ScopeInfo scope = service.Scopes.CurrentScope();
		if (scope != null)
		{
			if (scope.Tag != 0)
			{
				using (VariantHolder var = new VariantHolder())
				{
					// The VariantHolder owns the native VARIANT memory and is disposed after the
					// command runs.
					Marshal.GetNativeVariantForObject(scope.Tag, var.Pointer);
					this.execCmd(VSConstants.VSStd2KCmdID.TYPECHAR, var.Pointer);
				}
			}
			if (scope.IsActive)
			{
				this.execCmd(VSConstants.VSStd2KCmdID.SHOWMEMBERLIST, default(IntPtr?));
			}
			if (scope.Data.SuppressInput)
				return;
		}
		base.HandlePostExec(ref guidCmdGroup, id, nCmdexecopt, args, ptr2, bufferWasChanged);
		// && binds tighter than ||, so this matches Paste from either command group.
		if (guidCmdGroup == VSConstants.VSStd2K && id == (uint)VSConstants.VSStd2KCmdID.PASTE || guidCmdGroup == VSConstants.GUID_VSStandardCommandSet97 && id == (uint)VSConstants.VSStd97CmdID.Paste)
		{
			var changes = service.LastChanges;
			if (changes != null && changes.Length > 0)
			{
				var sourceFile = service.Host.Extension;
				if (sourceFile != null)
				{
					var edits = sourceFile.Format(CurrentEditor, VsTextExtensions.ToSourceRange(new TextSpan { iStartLine = changes[0].iStartLine, iStartIndex = changes[0].iStartIndex, iEndLine = changes[0].iNewEndLine, iEndIndex = changes[0].iNewEndIndex }), FormatMode.AfterPaste, out SourceRange? range);
					if (edits != null)
						CodeFormatter.ApplyChangeSet(CurrentEditor, edits, range, null);
				}

			}
		}

		// Runs a pending FormatOnCommit action once, after the command finished.
		if (service.tipData?.kind == PendingAction.FormatOnCommit)
		{
			Interlocked.Exchange(ref service.tipData, null)?.Run(this);
		}

	}
	/// <summary>
	/// Returns true only when it replaced the selection. An opening character wraps the selection,
	/// so "a+b" with '(' becomes "(a+b)". A closing character unwraps only text that starts with
	/// the opener and ends with the closer, so "(a+b)" with ')' becomes "a+b".
	/// </summary>
	bool SurroundSelection(char c)
	{
		char open = '\0', close = '\0';
		bool opening;
		switch (c)
		{
			case '{':
				open = '{';
				close = '}';
				opening = true;
				break;
			case '}':
				open = '{';
				close = '}';
				opening = false;
				break;

			case '(':
				open = '(';
				close = ')';
				opening = true;
				break;
			case ')':
				open = '(';
				close = ')';
				opening = false;
				break;
			default:
				return false;
		}
		int ws, wsl, cs, csl;
		bool swapped = false;
		ErrorHandler.ThrowOnFailure(TextView.GetSelection(out ws, out wsl, out cs, out csl));
		// An empty selection falls through to a normal keystroke.
		if (ws == cs && wsl == csl)
			return false;
		string text;
		// A multi-line selection made only of line breaks is left alone.
		if ((ws != cs) && ErrorHandler.Succeeded(TextView.GetSelectedText(out text)) && (text?.Trim(new char[] { '\r', '\n' }) == ""))
			return false;
		// GetSelection returns anchor then caret, which can be reversed; the order is normalized
		// so that ReplaceLines receives start before end, and swapped records the direction.
		if (ws > cs || ((ws == cs) && wsl > csl))
		{
			swap(ref ws, ref cs);
			swap(ref wsl, ref csl);
			swapped = true;
		}
		ErrorHandler.ThrowOnFailure(TextView.GetSelectedText(out text));
		if (opening)
			text = open.ToString() + text + close.ToString();
		else if (text.Length >= 2 && text[0] == open && text[text.Length - 1] == close)
			text = text.Substring(1, text.Length - 2);
		else
			return false;
		IVsTextLines buffer;
		ErrorHandler.ThrowOnFailure(TextView.GetBuffer(out buffer));
		TextSpan[] spans = new TextSpan[1];
		// The BSTR is freed in finally even if ReplaceLines throws.
		IntPtr ptr = Marshal.StringToBSTR(text);
		try
		{
			ErrorHandler.ThrowOnFailure(buffer.ReplaceLines(ws, wsl, cs, csl, ptr, text.Length, spans));
		}
		finally
		{
			Marshal.FreeBSTR(ptr);
		}
		// On one line both added characters shift the end, so "abc" at columns 2-5 becomes "(abc)"
		// with the end at 7. Across lines only the closing character lands on the end line, so the
		// end shifts by 1.
		if (opening)
			csl += (ws == cs) ? 2 : 1;
		else
			csl -= (ws == cs) ? 2 : 1;
		// Restores the original anchor and caret direction.
		if (swapped)
		{
			swap(ref ws, ref cs);
			swap(ref wsl, ref csl);
		}
		ErrorHandler.ThrowOnFailure(TextView.SetSelection(ws, wsl, cs, csl));
		return true;
	}

	public override void HandleGoto(VSConstants.VSStd97CmdID id)
	{
		// The service records which goto command triggered the request before base handling.
		service.CommandId = id;
		if (service.Language != null)
			service.Language.Configuration2.DebugLogger.Log(String.Format("GoTo request: {0}", id), Constants.Debug);
		base.HandleGoto(id);
	}
	public override void OnChangeCaretLine(IVsTextView textView, int line, int col)
	{
		base.OnChangeCaretLine(textView, line, col);
		service.Host.Extension?.OnCaretLineChanged(service?.GetBufferInfo(textView), line);
		viewContext.OnCaretMoved();
	}
	public override int GetWordExtent(int line, int idx, uint flags, TextSpan[] span)
	{
		// With the expression flag, a backend word range is used only if it is valid and contains
		// the point; otherwise base handling applies. The resolver path is taken only when there
		// is no backend and always yields a single-line span.
		if ((flags & WORDEXT_FINDEXPRESSION) != 0)
		{
			var sourceFile = service.Host.Extension;
			if (sourceFile != null)
			{
				SourceCoordinates sourceCoordinates = new SourceCoordinates(line, idx);
				SourceRange sourceRange = sourceFile.GetWordRange(CurrentEditor, sourceCoordinates);
				if (sourceRange.IsValid && sourceRange.Contains(sourceCoordinates))
				{
					span[0] = VsTextExtensions.ToTextSpan(sourceRange);
					return VSConstants.S_OK;
				}
			}
			else if (service.Language?.Configuration2 is ExpressionResolver resolver && resolver.TryGetFullExpression(service.GetLine(line), idx, out int startIndex, out int endIndex))
			{
				span[0] = new TextSpan { iStartIndex = startIndex, iEndLine = line, iEndIndex = endIndex, iStartLine = line };
				return VSConstants.S_OK;
			}
		}

		return base.GetWordExtent(line, idx, flags, span);
	}
	public override bool HandleSmartIndent()
	{
		if (service.Host.Extension == null)
			return base.HandleSmartIndent();
		return service.AutoIndent(TextView);
	}

	public override bool CanReformat()
	{
		return true;
	}

	public override void Close()
	{
		viewContext.RaiseStateChanged(StateFlag.Closed);
		service.Host.viewRegistry.Unregister(this);
		service.Language?.QueueDispatcherCallback(this, StateFlag.Closed);
		base.Close();
		ActionDisposable.DisposeAndClear(ref expansionSession);
	}
	public override int GetDataTipText(TextSpan[] span, out string resultText)
	{
		// While debugging, a found expression extent overwrites span[0] in place, and this
		// specific code returns with empty text.
		if (service.Language.IsDebugging && span != null && span.Length >= 1 && ErrorHandler.Succeeded(GetWordExtent(span[0].iStartLine, span[0].iStartIndex, WORDEXT_FINDEXPRESSION, span)))
		{
			resultText = "";
			return 282625;
		}

		// No tip is produced while a parse is pending.
		if (service.IsParsePending)
		{
			resultText = "";
			return VSConstants.E_FAIL;
		}

		VisualGdbLanguageService languageService = service.Language;
		if (languageService != null)
		{
			// The configuration can cancel quick-info parsing, which returns E_ABORT with null
			// text.
			if (languageService.Configuration2.ShouldCancelParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper.QuickInfo))
			{
				resultText = null;
				return VSConstants.E_ABORT;
			}
		}
		return base.GetDataTipText(span, out resultText);
	}
	/// <summary>
	/// Converts the caret's line and column to client pixels through the view, then to screen
	/// coordinates with ClientToScreen; it throws if the view calls fail.
	/// </summary>
	public static System.Drawing.Point GetCaretScreenPosition(IVsTextView view)
	{
		int line, idx;
		ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out idx));
		POINT[] points = new POINT[1];
		ErrorHandler.ThrowOnFailure(view.GetPointOfLineColumn(line, idx, points));
		IntPtr window = view.GetWindowHandle();
		var pt = new System.Drawing.Point(points[0].x, points[0].y);
		ClientToScreen(window, ref pt);
		return pt;
	}
	static readonly Guid ExtensionCommandSetGuid = new Guid("{ddc7e0df-a9f6-4a8b-b7f0-7951e11d8386}");
	static readonly Guid AlternateCommandSetGuid = new Guid("{F00DE030-FB9B-4109-98B3-532608627B59}");
	[DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
	public static extern bool ClientToScreen(IntPtr hWnd, ref System.Drawing.Point p);

	/// <summary>
	/// A pending action kept in service.tipData. Run replaces the filter's session with a
	/// non-surround session over span and lets the subclass insert. Without a backend or an
	/// IVsExpansion buffer, nothing happens and the old session is kept.
	/// </summary>
	internal abstract class ExpansionAction
	{
		public TextSpan span;
		public PendingAction kind;
		protected abstract void ApplyTo(ExpansionSession session);
		public void Run(SnippetViewFilter filter)
		{
			ISourceFile sourceFile = filter.service.Host.Extension;
			filter.TextView.GetBuffer(out IVsTextLines lines);
			if (sourceFile != null)
			{
				if (lines is IVsExpansion expansion)
				{
					filter.expansionSession?.Dispose();
					ExpansionSession session = new ExpansionSession(filter.service, filter.TextView, expansion, sourceFile.LanguageGuid, span, false);
					ApplyTo(session);
					filter.expansionSession = session;
				}
			}
		}
	}

	internal class VsExpansionAction : ExpansionAction
	{
		internal VsExpansion expansion;
		protected override void ApplyTo(ExpansionSession session)
		{
			// Inserts a named snippet through the same path as a choice in the insertion UI.
			session.OnItemChosen(this.expansion.title, this.expansion.path);
		}
	}

	internal class SnippetXmlAction : ExpansionAction
	{
		public string snippetXml;
		protected override void ApplyTo(ExpansionSession session)
		{
			// Inserts snippet XML directly, with no insertion UI.
			session.InsertSnippetXml(this.snippetXml);
		}
	}

	internal partial class ExpansionSession : IVsExpansionClient, IDisposable
	{
		/// <summary>
		/// One insertion over a fixed span; the fields below hold the live editor session and, for
		/// Surround With, the text captured before insertion.
		/// </summary>
		private readonly Guid languageGuid;
		private readonly TextSpan span;
		private readonly IVsExpansion expansion;
		/// <summary>
		/// The live editor session; null when none is active, and cleared by both EndExpansion and
		/// EndSession.
		/// </summary>
		IVsExpansionSession session;
		CodeSource source;
		IVsTextView textView;
		private readonly bool surround;
		/// <summary>
		/// Captured by PrepareInsertion before insertion changes the buffer, and written back at
		/// the snippet's end span in OnAfterInsertion.
		/// </summary>
		private string selectedText;
		private bool insertingSnippetXml;
		public ExpansionSession(CodeSource source, IVsTextView textView, IVsExpansion expansion, Guid languageGuid, TextSpan span, bool surround)
		{
			this.expansion = expansion;
			this.languageGuid = languageGuid;
			this.source = source;
			this.textView = textView;
			this.span = span;
			this.surround = surround;
		}

		/// <summary>
		/// Called when the editor finishes the expansion; it only drops the reference, because the
		/// editor has already ended the session.
		/// </summary>
		public int EndExpansion()
		{
			session = null;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Formats ts[0] through the backend in Snippet mode; it returns S_OK whether or not
		/// anything was formatted.
		/// </summary>
		public int FormatSpan(IVsTextLines pBuffer, TextSpan[] ts)
		{
			var sourceFile = source.Host.Extension;
			if (sourceFile != null)
			{
				var edit = sourceFile.Format(source.GetBufferInfo(textView), VsTextExtensions.ToSourceRange(ts[0]), FormatMode.Snippet, out SourceRange? range);
				if (edit != null)
				{
					var editor = source.GetBufferInfo(textView);
					if (editor == null)
						return VSConstants.S_OK;
					CodeFormatter.ApplyChangeSet(editor, edit, range, null);
				}
			}
			return VSConstants.S_OK;
		}

		public int GetExpansionFunction(IXMLDOMNode xmlFunctionNode, string bstrFieldName, out IVsExpansionFunction pFunc)
		{
			// No expansion functions are provided.
			pFunc = null;
			return VSConstants.S_OK;
		}

		public int IsValidKind(IVsTextLines pBuffer, TextSpan[] ts, string bstrKind, out int pfIsValidKind)
		{
			// Every snippet kind and type is accepted.
			pfIsValidKind = 1;
			return VSConstants.S_OK;
		}

		public int IsValidType(IVsTextLines pBuffer, TextSpan[] ts, string[] rgTypes, int iCountTypes, out int pfIsValidType)
		{
			pfIsValidType = 1;
			return VSConstants.S_OK;
		}

		public int OnAfterInsertion(IVsExpansionSession pSession)
		{
			// In Surround With mode, the captured selection replaces the session's end span, and
			// the changed span is then formatted.
			if (surround && selectedText != null)
			{
				TextSpan[] endSpans = new TextSpan[1];
				if (ErrorHandler.Succeeded(pSession.GetEndSpan(endSpans)) && ErrorHandler.Succeeded(textView.GetBuffer(out IVsTextLines buffer)))
				{
					IntPtr ptr = Marshal.StringToBSTR(selectedText);
					try
					{
						TextSpan[] changedSpans = new TextSpan[1];
						TextSpan endSpan = endSpans[0];
						int hr = buffer.ReplaceLines(endSpan.iStartLine, endSpan.iStartIndex, endSpan.iEndLine, endSpan.iEndIndex, ptr, selectedText.Length, changedSpans);
						if (ErrorHandler.Succeeded(hr))
							FormatSpan(buffer, changedSpans);
					}
					finally
					{
						Marshal.FreeBSTR(ptr);
					}
				}
			}
			return VSConstants.S_OK;
		}

		public int OnBeforeInsertion(IVsExpansionSession pSession)
		{
			return VSConstants.S_OK;
		}
		void PrepareInsertion()
		{
			// Any previous session is ended with the caret left in place before a new insertion
			// starts.
			EndSession(true);
			if (surround)
				textView.GetTextStream(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, out selectedText);
		}
		public int OnItemChosen(string pszTitle, string pszPath)
		{
			PrepareInsertion();
			// Returns the HRESULT from the insertion, which also fills session.
			return expansion.InsertNamedExpansion(pszTitle, pszPath, span, this, languageGuid, 0, out session);
		}

		public void InsertSnippetXml(string text)
		{
			PrepareInsertion();
			var document = new DOMDocument();
			// Malformed snippet XML throws before any session is created.
			if (!document.loadXML(text))
				throw new Exception("Failed to load snippet contents");

			insertingSnippetXml = true;

			expansion.InsertSpecificExpansion(document, span, this, languageGuid, "snippet", out session);
		}

		/// <summary>
		/// Uses the line break after the line before firstLine as the template, defaulting to CRLF
		/// when firstLine is 0 or 1. Each line in the range whose break differs from it is
		/// rewritten: a line ending in "\n" next to a "\r\n" template becomes "\r\n".
		/// </summary>
		public void NormalizeLineEndings(int firstLine, int lastLine)
		{
			IVsTextLines buffer;
			if (!ErrorHandler.Succeeded(textView.GetBuffer(out buffer)))
				return;
			int lineCount;
			if (!ErrorHandler.Succeeded(buffer.GetLineCount(out lineCount)))
				return;
			string indentString = "\r\n";
			int prevLine = firstLine - 1;
			int len;
			if (prevLine > 0 && ErrorHandler.Succeeded(buffer.GetLengthOfLine(prevLine, out len)))
			{
				string text;
				if (ErrorHandler.Succeeded(buffer.GetLineText(prevLine, len, prevLine + 1, 0, out text)))
					indentString = text;
			}
			IntPtr ptr = Marshal.StringToBSTR(indentString);
			try
			{
				for (int i = firstLine; i <= lastLine; i++)
				{
					if (ErrorHandler.Succeeded(buffer.GetLengthOfLine(i, out len)))
					{
						string text;
						if (ErrorHandler.Succeeded(buffer.GetLineText(i, len, i + 1, 0, out text)) && text != indentString)
						{
							buffer.ReplaceLines(i, len, i + 1, 0, ptr, indentString.Length, new TextSpan[1]);
						}
					}
				}
			}
			finally
			{
				Marshal.FreeBSTR(ptr);
			}
		}

		public int PositionCaretForEditing(IVsTextLines pBuffer, TextSpan[] ts)
		{
			int _, character;
			// Returns 0 whether or not it repositions the caret.
			if (ErrorHandler.Failed(textView.GetCaretPos(out _, out character)))
				return 0;
			textView.GetTextStream(_, 0, _, character, out string stream);
			if (stream == null)
				return 0;
			// If everything before the caret on its line is spaces or tabs, or nothing, the caret
			// moves to column 0 and AutoIndent re-indents the line.
			foreach (char ch in stream)
			{
				if ((ch != ' ') && (ch != '\t'))
					return 0;
			}
			textView.SetCaretPos(_, 0);
			source.AutoIndent(textView);
			return 0;
		}

		public void Dispose()
		{
			// Ends an active session and leaves the caret where it is.
			if (session != null)
				EndSession(true);
		}

		public bool MoveToField(bool previous)
		{
			// Returns false when no session exists, so the Tab falls through to normal handling.
			if (session == null)
				return false;
			if (previous)
				session.GoToPreviousExpansionField();
			else
				session.GoToNextExpansionField(0);

			return true;
		}

		public bool CancelExpansion()
		{
			// Ends the session without leaving the caret; the return value tells HandlePreExec
			// whether Return was consumed.
			if (session == null)
				return false;
			EndSession(false);
			return true;
		}

		private void EndSession(bool leaveCaret)
		{
			if (session == null)
				return;
			// The session reference and XML flag are reset after the editor ends the expansion, so
			// a second call does nothing.
			session.EndCurrentExpansion(leaveCaret ? 1 : 0);
			session = null;
			insertingSnippetXml = false;
		}
	}

	internal enum PendingAction : int
	{
		/// <summary>
		/// InsertOnTab runs when Tab is pressed in HandlePreExec; FormatOnCommit runs at the end of
		/// HandlePostExec.
		/// </summary>
		InsertOnTab = 0,
		FormatOnCommit = 1
	}
}
