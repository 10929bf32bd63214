/*
 * Extends the Visual Studio editor view filter for C/C++ source views so that editor commands go
 * through a CppSource and its optional CppEditorHandler before, or instead of, the default
 * behavior. Commands reach QueryCommandStatus, HandlePreExec, ExecCommand and HandlePostExec, and
 * each one tests the command group and id, then either answers itself or falls back to the base
 * class. Snippet insertion is run by an ExpansionSession, an IVsExpansionClient held in
 * activeSession, which later line-break and tab commands reach to cancel it or move between its
 * fields. Queued ExpansionAction objects in OwnerSource.pendingReplacement start new sessions
 * either before or after a command runs. Typing a bracket over a selection can wrap or unwrap it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using MSXML;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.BaseTypes;
using VisualGDBExpressions.SourceParsing;
using System.Drawing;
using Microsoft.VisualStudio.Shell;

class SnippetViewFilter : Microsoft.VisualStudio.Package.ViewFilter
{
	public readonly CppSource OwnerSource;
	/// <summary>
	/// Set once by the constructor; when true, typed brackets go to TryWrapSelection.
	/// </summary>
	private bool autoWrapSelection;
	public readonly TextViewEditor ViewState;
	/// <summary>
	/// Backing delegate for ExpansionRequested. It is only changed through the CompareExchange
	/// loops below, so concurrent add and remove calls cannot lose each other's handlers.
	/// </summary>
	private EventHandler<a04> expansionRequested;
	private const int ExtendedCommandId = 22036;
	/// <summary>
	/// Set once the ExtendedCommandSet command is queried. From then on, the language's custom
	/// command is disabled unless Language.u1 is true.
	/// </summary>
	private bool extendedCommandQueried;
	/// <summary>
	/// The value returned to the shell when this filter claims a command as supported and enabled.
	/// The literal 3 is used in its place throughout.
	/// </summary>
	private const int CommandSupportedAndEnabled = 3;
	private IVsExpansionManager expansionManager;
	/// <summary>
	/// The live snippet session for this view. It is replaced, and the old one disposed, whenever a
	/// new insertion starts.
	/// </summary>
	private ExpansionSession activeSession;

	public event EventHandler<a04> ExpansionRequested
	{
		add
		{
			EventHandler<a04> current = expansionRequested;
			EventHandler<a04> previous;
			do
			{
				previous = current;
				// Builds the new invocation list from the snapshot, not from the field, so the
				// write below succeeds only if no other thread changed the field meanwhile.
				// Otherwise the loop retries with the fresh value.
				EventHandler<a04> combined = (EventHandler<a04>)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref expansionRequested, combined, previous);
			}
			while ((object)current != (object)previous);
		}
		remove
		{
			EventHandler<a04> current = expansionRequested;
			EventHandler<a04> previous;
			do
			{
				previous = current;
				EventHandler<a04> reduced = (EventHandler<a04>)Delegate.Remove(previous, value);
				current = Interlocked.CompareExchange(ref expansionRequested, reduced, previous);
			}
			while ((object)current != (object)previous);
		}
	}

	public SnippetViewFilter(Microsoft.VisualStudio.Package.CodeWindowManager manager, IVsTextView view, bool wrapSelection)
		: base(manager, view)
	{
		this.autoWrapSelection = wrapSelection;
		// A source of any other type stops construction here, so OwnerSource is never null in the
		// other members.
		this.OwnerSource = manager.Source as CppSource ?? throw new InvalidOperationException("Incompatible source object");
		// Reaches Host through OwnerSource, so it must follow the assignment above.
		this.OwnerSource.Host.o.f(this);
		this.ViewState = new TextViewEditor(this);
	}

	[DllImport("user32.dll", CharSet = CharSet.None, ExactSpelling = false)]
	public static extern bool ClientToScreen(IntPtr a, ref Point b);

	private static void Swap(ref int first, ref int second)
	{
		int num = first;
		first = second;
		second = num;
	}

	/// <summary>
	/// The command group comes from the Guid of the enum type Ty, so Ty must be a command enum
	/// whose type carries its group's Guid. The call goes through this class's own ExecCommand
	/// override, so synthesized commands get the same handling as user commands.
	/// </summary>
	private void RunCommand<Ty>(Ty command, IntPtr? argument = null)
	{
		Guid commandGroup = typeof(Ty).GUID;
		this.ExecCommand(ref commandGroup, Convert.ToUInt32(command), 0u, argument ?? IntPtr.Zero, IntPtr.Zero);
	}

	private void ExecutePaste()
	{
		this.RunCommand<VSConstants.VSStd97CmdID>(VSConstants.VSStd97CmdID.Paste, null);
	}

	private TextViewEditor GetEditor()
	{
		return this.OwnerSource?.GetViewContext(base.TextView);
	}

	/// <summary>
	/// Notifies the language before the base focus handling and updates ViewState afterwards.
	/// OnKillFocus below keeps the same order.
	/// </summary>
	public override void OnSetFocus(IVsTextView view)
	{
		this.OwnerSource.Language.n1(this, nd5.d);
		base.OnSetFocus(view);
		this.ViewState.SetParseState(nd5.d);
	}

	public override void OnKillFocus(IVsTextView view)
	{
		this.OwnerSource.Language.n1(this, nd5.e);
		base.OnKillFocus(view);
		this.ViewState.SetParseState(nd5.e);
	}

	public override bool HandlePreExec(ref Guid commandGroup, uint commandId, uint options, IntPtr input, IntPtr output)
	{
		// Only logs here. Whether this command runs at all is decided further down.
		if (commandGroup == VSConstants.VSStd2K && commandId == 107)
			this.OwnerSource.Language.o2.DebugLogger.a_2("Completion start", LogCategory.d);

		// The handler calls below may set this by reference. If it ends up true, the command
		// counts as handled and the base class is skipped.
		bool flag = false;
		CppEditorHandler handler = this.OwnerSource.Host.u;

		if (commandGroup == VSConstants.VSStd2K)
		{
			if (commandId == 150)
				base.Source.OnCommand(this.TextView, (VSConstants.VSStd2KCmdID)commandId, '\0');
			// For the command that carries a line break, an active snippet session is cancelled
			// first, and that cancellation alone consumes the command.
			if (commandId == 3)
			{
				if (activeSession != null && activeSession.TryCancel())
					return true;
				handler?.e1(this.GetEditor(), '\n', ref flag);
			}
			else if (commandId == 4)
				handler?.e1(this.GetEditor(), '\t', ref flag);

			// Commands 4 and 5 step through snippet fields, with 5 going backwards. If there is no
			// live session, GoToField returns false and the command continues.
			if (activeSession != null)
				if (commandId == 4 || commandId == 5)
					if (activeSession.GoToField(commandId == 5))
						return true;

			// A pre-execution replacement is consumed only by command 4 with a handler present.
			// Interlocked.Exchange takes and clears it in one step, so it runs at most once even
			// if another thread reads it.
			if (this.OwnerSource.pendingReplacement?.Timing == ActionTiming.PreExecution && commandId == 4 && handler != null)
			{
				Interlocked.Exchange(ref this.OwnerSource.pendingReplacement, null)?.Execute(this);
				return true;
			}
		}
		else if (commandGroup == typeof(VSConstants.VSStd97CmdID).GUID || commandGroup == AlternateReferenceCommandSet)
			if (commandGroup == typeof(VSConstants.VSStd97CmdID).GUID && commandId == 655 || commandGroup == AlternateReferenceCommandSet && commandId == 1)
			{
				// The point handed to the handler is one line height below the caret in screen
				// coordinates. ExecutePaste is passed as the delegate, and a true result consumes
				// the command.
				if (handler != null)
				{
					Point point = GetCaretScreenPoint(TextView);
					int lineHeight;
					if (Microsoft.VisualStudio.ErrorHandler.Succeeded(TextView.GetLineHeight(out lineHeight)) && handler.r_2(new Point(point.X, point.Y + lineHeight), new ThreadStart(ExecutePaste)))
						return true;
				}
			}
			else if (commandGroup == typeof(VSConstants.VSStd97CmdID).GUID && commandId == 377)
			{
				// Subscribers to ExpansionRequested receive a fresh args object. The command is
				// consumed only when args.a() returns true afterwards.
				a04 args = new a04();
				expansionRequested?.Invoke(this, args);
				if (args.a())
					return true;
			}

		try
		{
			if (commandGroup == VSConstants.VSStd2K && commandId == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
			{
				// The typed character arrives in a native VARIANT pointed to by input, so it is
				// unpacked before use.
				char typedChar = Convert.ToChar(Marshal.GetObjectForNativeVariant(input));
				handler?.e1(this.GetEditor(), typedChar, ref flag);
				// Wrapping is attempted only after the handler has seen the character. A
				// successful wrap consumes the keystroke, so the bracket itself is never inserted.
				if (this.autoWrapSelection && this.TryWrapSelection(typedChar))
					return true;
			}
			else if (commandGroup == VSConstants.VSStd2K && commandId == 107 && this.OwnerSource.IsCommandBlocked)
				return false;
		}
		catch
		{
		}

		if (flag)
			return true;

		return base.HandlePreExec(ref commandGroup, commandId, options, input, output);
	}

	/// <summary>
	/// Finds the project hierarchy item of the open code document. If the document is not open, the
	/// result is a default target whose null Hierarchy makes QueryStatus return 0 and Exec return a
	/// failure code.
	/// </summary>
	private HierarchyCommandTarget GetHierarchyTarget()
	{
		IVsUIHierarchy hierarchy;
		uint itemId;
		IVsWindowFrame vsWindowFrame;
		if (VsShellUtilities.IsDocumentOpen(this.OwnerSource.Language.Site, this.OwnerSource.GetFilePath(), VSConstants.LOGVIEWID_Code, out hierarchy, out itemId, out vsWindowFrame))
			return new HierarchyCommandTarget
			{
				Hierarchy = hierarchy,
				ItemId = itemId
			};

		HierarchyCommandTarget target;
		target = default(HierarchyCommandTarget);
		return target;
	}

	protected override int QueryCommandStatus(ref Guid commandGroup, uint commandId)
	{
		CppEditorHandler handler = this.OwnerSource.Host.u;

		// Each branch that returns 3 claims the command as enabled. Branches that do not return
		// fall through to the later checks and finally to the base class.
		if (commandGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && commandId == 35113 && handler != null && handler.q_2(as3.a, GetEditor()))
			return 3;

		if (commandGroup == VSConstants.VSStd2K)
		{
			if (commandId == 138 && handler != null && handler.q_2(as3.d, GetEditor()))
				return 3;

			if (commandId == 150)
				return 3;
			if (commandId == 323 || commandId == 1561)
				if (handler != null && handler.c1 != Guid.Empty)
					return 3;
			if (commandId == 1550 && handler != null && handler.q_2(as3.c, GetEditor()))
				return 3;

			if (commandId == 133)
				return 3;

			// If the language returns an sa2 for this file path, that object decides. For example,
			// b_8 returning false falls through to the base class. Any other result defers to the
			// project hierarchy instead.
			if (commandId == 350)
			{
				string s = this.OwnerSource.GetFilePath();
				sa2 sa = this.OwnerSource.Language.t(s) as sa2;
				if (sa != null)
				{
					if (sa.b_8(s, (SingleFileBuildMode)0))
						return 3;
				}
				else
					return this.GetHierarchyTarget().QueryStatus(ref commandGroup, commandId);
			}
		}
		else if (commandGroup == typeof(id4).GUID)
		{
			// A value of 0 here means no custom command is configured, so no command id can match
			// it.
			int customCommandId = this.OwnerSource.Language.h1;
			if (customCommandId != 0 && (int)commandId == customCommandId)
			{
				if (extendedCommandQueried && !this.OwnerSource.Language.u1)
					return 0;
				if (handler != null && handler.q_2(as3.b, GetEditor()))
					return 3;
				return 0;
			}
			id4 id = (id4)(int)commandId;
			if (id == id4.g || id == id4.h)
			{
				// These two ids are enabled only while OwnerSource.SessionState exists.
				// ExecCommand uses the same pair to call SessionState.c.
				if (this.OwnerSource.SessionState == null)
					return 0;
				return 3;
			}
			if (handler != null)
				return handler.x_2(GetEditor(), id);
		}
		if (commandGroup == ExtendedCommandSet && commandId == 22036)
		{
			extendedCommandQueried = true;
			if (handler != null && handler.q_2(as3.b, GetEditor()))
				return 3;
		}
		if (commandGroup == typeof(VSConstants.VSStd97CmdID).GUID && commandId == 655 && handler != null)
			return 3;
		return base.QueryCommandStatus(ref commandGroup, commandId);
	}

	/// <summary>
	/// Fetched lazily from the text manager service and cached. If the service is unavailable, the
	/// result is null and the lookup is retried on the next access.
	/// </summary>
	private IVsExpansionManager ExpansionManager
	{
		get
		{
			if (expansionManager == null)
			{
				IVsTextManager2 vsTextManager = this.OwnerSource.Language.GetService(typeof(SVsTextManager)) as IVsTextManager2;
				if (vsTextManager == null)
					return null;
				vsTextManager.GetExpansionManager(out expansionManager);
			}
			return expansionManager;
		}
	}

	protected override int ExecCommand(ref Guid commandGroup, uint commandId, uint options, IntPtr input, IntPtr output)
	{
		// Returns success without running the command when no completion session is active and the
		// language's s1 check returns true for this source.
		if (commandGroup == VSConstants.VSStd2K && commandId == 103 && !this.OwnerSource.IsCompletionSessionActive2() && this.OwnerSource.Language.s1(this.OwnerSource))
			return 0;

		// The scope is disposed when this method leaves by any path. A non-null Result from it
		// replaces the whole command with that return code.
		using (ScopeStack.IScope scope = this.OwnerSource.ColorState.Begin(commandGroup, commandId, options, input, output, this))
		{
			if (scope.Result != null)
				return scope.Result.Value;

			bool flag = false;
			// For these two commands, AdjustCompoundDepth(true) is paired with the false call in
			// the finally block below.
			if (commandGroup == typeof(VSConstants.VSStd97CmdID).GUID && (commandId == 43 || commandId == 29))
			{
				flag = true;
				ViewState?.AdjustCompoundDepth(true);
			}

			CppEditorHandler handler = this.OwnerSource.Host.u;

			if (handler != null && commandGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && commandId == 35113)
			{
				handler.l_2(as3.a, GetEditor(), null);
				return 0;
			}
			if (commandGroup == VSConstants.VSStd2K && commandId == 138 && handler != null)
			{
				handler.l_2(as3.d, GetEditor(), null);
				return 0;
			}
			if (commandGroup == VSConstants.VSStd2K && commandId == 133 && handler != null)
			{
				this.OwnerSource.CollapseDefinitions();
				return 0;
			}
			if (commandGroup == VSConstants.VSStd2K && commandId == 1550 && handler != null)
			{
				handler.l_2(as3.c, GetEditor(), null);
				return 0;
			}
			if (commandGroup == VSConstants.VSStd2K && commandId == 350)
			{
				string s = this.OwnerSource.GetFilePath();
				sa2 sa = this.OwnerSource.Language.t(s) as sa2;
				if (sa != null)
				{
					sa.a_8(s, (SingleFileBuildMode)0);
					return 0;
				}
				return this.GetHierarchyTarget().Exec(ref commandGroup, commandId);
			}
			if (commandGroup == VSConstants.VSStd2K && (commandId == 323 || commandId == 1561) && handler != null)
			{
				Guid guid = handler.c1;
				if (guid != Guid.Empty)
				{
					IVsTextLines textLines;
					TextView.GetBuffer(out textLines);
					TextSpan[] array = new TextSpan[1];
					// Starts a snippet picker only if the selection span is readable, the buffer
					// supports expansions and an expansion manager exists. The picker calls back
					// into the new session's OnItemChosen. Command 1561 means surround mode, which
					// wraps the selection.
					if (Microsoft.VisualStudio.ErrorHandler.Succeeded(TextView.GetSelectionSpan(array)) && textLines as IVsExpansion != null && this.ExpansionManager != null)
					{
						if (this.activeSession != null)
							this.activeSession.Dispose();
						bool surround = commandId == 1561;
						this.activeSession = new ExpansionSession(this.OwnerSource, TextView, textLines as IVsExpansion, guid, array[0], surround);
						this.ExpansionManager.InvokeInsertionUI(TextView, this.activeSession, guid, null, 0, 0, null, 0, 0, surround ? "Surround With" : "Insert Snippet", null);
					}
				}
			}

			try
			{
				// The custom command group is routed to the handler, except for the two ids that
				// drive SessionState.
				if (commandGroup == typeof(id4).GUID)
				{
					id4 id = (id4)(int)commandId;
					if (id == id4.g || id == id4.h)
					{
						this.OwnerSource.SessionState?.c(id == id4.h);
						return 0;
					}
					if (handler != null)
						return handler.h_2(this.GetEditor(), id, options, input, output);
				}

				try
				{
					// Failures while looking for a marker or showing its smart tag are swallowed
					// so the command still reaches the base class.
					if (commandGroup == VSConstants.VSStd2K && commandId == 147)
					{
						IVsTextStreamMarker stationaryMarker = this.FindMarkerAtCaret();
						if (stationaryMarker != null)
						{
							QuickActionMarkers markers = this.OwnerSource.Outliner;
							if (markers != null)
								markers.ShowSmartTag(this.OwnerSource.Language, stationaryMarker, TextView as IVsTextViewEx, false);
						}
					}
				}
				catch
				{
				}

				// The handler captures an object before the base class runs these two commands and
				// receives the same object back afterwards, so it can compare the state before and
				// after.
				if (commandGroup == typeof(VSConstants.VSStd97CmdID).GUID && (commandId == 15 || commandId == 16))
				{
					object obj = null;
					handler?.s_2(this.GetEditor(), out obj);
					int result = base.ExecCommand(ref commandGroup, commandId, options, input, output);
					handler?.a1(this.GetEditor(), obj);
					return result;
				}

				return base.ExecCommand(ref commandGroup, commandId, options, input, output);
			}
			finally
			{
				if (flag)
					ViewState?.AdjustCompoundDepth(false);
				ViewState?.OnCaretMoved();
			}
		}
	}

	/// <summary>
	/// Turns the caret's line and column into a stream offset: the line's start position plus the
	/// column. It tries two marker types, and the first match wins. Any exception gives null.
	/// </summary>
	private IVsTextStreamMarker FindMarkerAtCaret()
	{
		try
		{
			IVsTextStream vsTextStream = this.OwnerSource.GetTextLines() as IVsTextStream;
			int num;
			int num2;
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(TextView.GetCaretPos(out num, out num2)) && vsTextStream != null)
			{
				int pos = 0;
				vsTextStream.GetPositionOfLine(num, out pos);
				pos += num2;
				IVsTextStreamMarker vsTextStreamMarker = SnippetViewFilter.FindMarkerAt(vsTextStream, pos, (MARKERTYPE2)23);
				if (vsTextStreamMarker == null)
					vsTextStreamMarker = SnippetViewFilter.FindMarkerAt(vsTextStream, pos, (MARKERTYPE2)24);
				return vsTextStreamMarker;
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// The search starts one past position, and the result is kept only if its current span covers
	/// position with both ends included. For example, a marker starting at 10 with length 5 is
	/// accepted for positions 10 through 15 and rejected for 9 or 16.
	/// </summary>
	private static IVsTextStreamMarker FindMarkerAt(IVsTextStream stream, int position, MARKERTYPE2 markerType)
	{
		IVsTextStreamMarker vsTextStreamMarker;
		stream.FindMarkerByPosition((int)markerType, position + 1, 1u, out vsTextStreamMarker);
		if (vsTextStreamMarker != null)
		{
			int num5;
			int length;
			if (Microsoft.VisualStudio.ErrorHandler.Failed(vsTextStreamMarker.GetCurrentSpan(out num5, out length)) || position < num5 || position > num5 + length)
				vsTextStreamMarker = null;
		}
		return vsTextStreamMarker;
	}

	public override void HandlePostExec(ref Guid commandGroup, uint commandId, uint options, IntPtr input, IntPtr output, bool bufferWasChanged)
	{
		// Reads the scope opened by ExecCommand for this command. Its follow-up commands run
		// through this filter's own ExecCommand.
		ScopeStack.ScopeData scope = this.OwnerSource.ColorState.Current();
		if (scope != null)
		{
			if (scope.Marker != 0)
			{
				// The scope's marker character is packed into a native VARIANT, because that is
				// how a typed character reaches ExecCommand. The x44 wrapper is disposed once the
				// command returns.
				using (x44 variant = new x44())
				{
					Marshal.GetNativeVariantForObject(scope.Marker, variant.a);
					this.RunCommand(VSConstants.VSStd2KCmdID.TYPECHAR, variant.a);
				}
			}
			if (scope.IsClosed)
				this.RunCommand<VSConstants.VSStd2KCmdID>((VSConstants.VSStd2KCmdID)104, null);
			// When the scope owner's b flag is set, the base post-processing and everything below
			// are skipped.
			if (scope.Owner.b)
				return;
		}
		base.HandlePostExec(ref commandGroup, commandId, options, input, output, bufferWasChanged);
		if (commandGroup == VSConstants.VSStd2K && commandId == 60 || commandGroup == VSConstants.GUID_VSStandardCommandSet97 && commandId == 26u)
		{
			// Only the first recorded line change is used. Its start and new end form the range
			// passed to the handler, and any edits it returns are applied to this view.
			TextLineChange[] changes = this.OwnerSource.LastLineChanges;
			if (changes != null && changes.Length != 0)
			{
				CppEditorHandler handler = this.OwnerSource.Host.u;
				if (handler != null)
				{
					IEnumerable<ExtractedEdit> enumerable = handler.g_2(this.GetEditor(), VsTextLinesExtensions.ToSourceRange(new TextSpan
					{
						iStartLine = changes[0].iStartLine,
						iStartIndex = changes[0].iStartIndex,
						iEndLine = changes[0].iNewEndLine,
						iEndIndex = changes[0].iNewEndIndex
					}), (ParseMode)0, out SourceRange? sourceRange);
					if (enumerable != null)
						kv4.c(GetEditor(), enumerable, sourceRange, null);
				}
			}
		}
		// A replacement queued for after execution runs after any command, taken out atomically so
		// it runs once.
		if (this.OwnerSource.pendingReplacement?.Timing == ActionTiming.PostExecution)
			Interlocked.Exchange(ref this.OwnerSource.pendingReplacement, null)?.Execute(this);
	}

	/// <summary>
	/// Typing an opening bracket over a selection encloses it in that pair. Typing the closing
	/// bracket removes the pair if the selection begins and ends with it. Returns false, leaving
	/// the keystroke to normal typing, for other characters, empty selections or a failed unwrap
	/// check.
	/// </summary>
	private bool TryWrapSelection(char typedChar)
	{
		char openChar = '\0';
		char closeChar = '\0';
		bool adding;
		switch (typedChar)
		{
		case '(':
			openChar = '(';
			closeChar = ')';
			adding = true;
			break;
		case ')':
			openChar = '(';
			closeChar = ')';
			adding = false;
			break;
		case '{':
			openChar = '{';
			closeChar = '}';
			adding = true;
			break;
		case '}':
			openChar = '{';
			closeChar = '}';
			adding = false;
			break;
		default:
			return false;
		}
		// Gets the anchor (num, num2) and the active end (num3, num4). The anchor can come after
		// the end when the user selected backwards.
		ErrorHandler.ThrowOnFailure(this.TextView.GetSelection(out int num, out int num2, out int num3, out int num4));
		if (num == num3 && num2 == num4)
			return false;
		// A multi-line selection that holds nothing but line breaks is left alone.
		if (num != num3 && ErrorHandler.Succeeded(this.TextView.GetSelectedText(out string text)) && text?.Trim(new char[]
		{
			'\r',
			'\n'
		}) == "")
			return false;
		bool reversed = false;
		// Orders the two points so that ReplaceLines gets start before end. The flag restores the
		// original direction afterwards.
		if (num > num3 || (num == num3 && num2 > num4))
		{
			SnippetViewFilter.Swap(ref num, ref num3);
			SnippetViewFilter.Swap(ref num2, ref num4);
			reversed = true;
		}
		ErrorHandler.ThrowOnFailure(this.TextView.GetSelectedText(out text));
		if (adding)
			text = openChar.ToString() + text + closeChar.ToString();
		else
		{
			if (text.Length < 2 || text[0] != openChar || text[text.Length - 1] != closeChar)
				return false;
			text = text.Substring(1, text.Length - 2);
		}
		ErrorHandler.ThrowOnFailure(this.TextView.GetBuffer(out IVsTextLines vsTextLines));
		TextSpan[] array = new TextSpan[1];
		IntPtr intPtr = Marshal.StringToBSTR(text);
		try
		{
			ErrorHandler.ThrowOnFailure(vsTextLines.ReplaceLines(num, num2, num3, num4, intPtr, text.Length, array));
		}
		finally
		{
			Marshal.FreeBSTR(intPtr);
		}
		// Keeps the whole changed text selected. On one line both brackets shift the end: for
		// example, "abc" selected from column 4 to 7 becomes "(abc)" ending at column 9. Across
		// lines only the closing bracket shares the end line, so the end moves by 1. Unwrapping
		// subtracts the same amounts.
		if (adding)
			num4 += ((num == num3) ? 2 : 1);
		else
			num4 -= ((num == num3) ? 2 : 1);
		if (reversed)
		{
			SnippetViewFilter.Swap(ref num, ref num3);
			SnippetViewFilter.Swap(ref num2, ref num4);
		}
		ErrorHandler.ThrowOnFailure(this.TextView.SetSelection(num, num2, num3, num4));
		return true;
	}

	public override void HandleGoto(VSConstants.VSStd97CmdID command)
	{
		// The command is recorded on the source before the base class handles it.
		this.OwnerSource.CommandId = command;
		if (this.OwnerSource.Language != null)
			this.OwnerSource.Language.o2.DebugLogger.a_2("GoTo request: " + command.ToString(), LogCategory.a);

		base.HandleGoto(command);
	}

	public override void OnChangeCaretLine(IVsTextView view, int line, int column)
	{
		// The base class runs first, then the handler gets the new caret line, then ViewState is
		// notified.
		base.OnChangeCaretLine(view, line, column);
		this.OwnerSource.Host.u?.y_2(this.OwnerSource?.GetViewContext(view), line);
		this.ViewState.OnCaretMoved();
	}

	public override int GetWordExtent(int line, int index, uint flags, TextSpan[] span)
	{
		// Only when bit 8 of flags is set are the handler's range or the expression engine tried.
		// If the handler exists but returns no range covering the position, the call goes to the
		// base class without trying the engine.
		if ((flags & 8u) != 0u)
		{
			CppEditorHandler handler = this.OwnerSource.Host.u;
			if (handler != null)
			{
				SourceCoordinates sourceCoordinates = new SourceCoordinates(line, index);
				SourceRange range = handler.m_2(GetEditor(), sourceCoordinates);
				if (range.IsValid && range.Contains(sourceCoordinates))
				{
					span[0] = VsTextLinesExtensions.ToTextSpan(range);
					return 0;
				}
			}
			else
			{
				c32 expressionEngine = this.OwnerSource.Language?.o2 as c32;
				int num, num2;
				if (expressionEngine != null && expressionEngine.TryGetFullExpression(this.OwnerSource.GetLine(line), index, out num, out num2))
				{
					span[0] = new TextSpan
					{
						iStartLine = line,
						iEndLine = line,
						iStartIndex = num,
						iEndIndex = num2
					};
					return 0;
				}
			}
		}
		return base.GetWordExtent(line, index, flags, span);
	}

	public override bool HandleSmartIndent()
	{
		if (this.OwnerSource.Host.u == null)
			return base.HandleSmartIndent();
		// With a handler present, indentation comes from OwnerSource.ApplyAutoIndent rather than
		// the base class.
		return this.OwnerSource.ApplyAutoIndent(base.TextView);
	}

	public override bool CanReformat()
	{
		return true;
	}
	/// <summary>
	/// Updates ViewState and notifies the host and language before the base class closes the view.
	/// The active snippet session is cleaned up last.
	/// </summary>
	public override void Close()
	{
		ViewState.SetParseState(nd5.a);
		this.OwnerSource.Host.o.h(this);
		this.OwnerSource.Language?.n1(this, nd5.a);
		base.Close();
		ActionDisposable.i(ref activeSession);
	}

	public override int GetDataTipText(TextSpan[] span, out string text)
	{
		// When a marker is under the caret and an outliner exists, its smart tag is shown and a
		// failure code with null text is returned instead of the base class's tip text.
		IVsTextStreamMarker vsTextStreamMarker = this.FindMarkerAtCaret();
		if (vsTextStreamMarker != null)
		{
			QuickActionMarkers markers = this.OwnerSource.Outliner;
			if (markers != null)
			{
				markers.ShowSmartTag(this.OwnerSource.Language, vsTextStreamMarker, TextView as IVsTextViewEx, false);
				text = null;
				return -2147467259;
			}
		}
		return base.GetDataTipText(span, out text);
	}

	readonly static Guid ExtendedCommandSet = new Guid("{ddc7e0df-a9f6-4a8b-b7f0-7951e11d8386}");

	readonly static Guid AlternateReferenceCommandSet = new Guid("{F00DE030-FB9B-4109-98B3-532608627B59}");

	/// <summary>
	/// Converts the caret's line and column into view client coordinates, then into screen
	/// coordinates through the view's window handle. It throws if either editor call fails.
	/// </summary>
	public static Point GetCaretScreenPoint(IVsTextView view)
	{
		ErrorHandler.ThrowOnFailure(view.GetCaretPos(out int iLine, out int iColumn));
		Microsoft.VisualStudio.OLE.Interop.POINT[] array = new Microsoft.VisualStudio.OLE.Interop.POINT[1];
		ErrorHandler.ThrowOnFailure(view.GetPointOfLineColumn(iLine, iColumn, array));
		IntPtr windowHandle = view.GetWindowHandle();
		Point point = new Point(array[0].x, array[0].y);
		ClientToScreen(windowHandle, ref point);
		return point;
	}

	/// <summary>
	/// A queued request to start a snippet session over Span. Timing decides whether HandlePreExec
	/// or HandlePostExec runs it.
	/// </summary>
	internal abstract class ExpansionAction
	{
		public TextSpan Span;

		public ActionTiming Timing;

		protected abstract void ApplyToSession(ExpansionSession session);

		/// <summary>
		/// Does nothing unless a handler exists and the buffer supports expansions. Any current
		/// session is ended first. The new session uses the handler's c1 as its language Guid and
		/// becomes active only after ApplyToSession returns without throwing.
		/// </summary>
		public void Execute(SnippetViewFilter filter)
		{
			CppEditorHandler handler = filter.OwnerSource.Host.u;
			filter.TextView.GetBuffer(out IVsTextLines vsTextLines);
			if (handler != null && vsTextLines as IVsExpansion != null)
			{
				if (filter.activeSession != null)
					filter.activeSession.Dispose();
				ExpansionSession session = new ExpansionSession(filter.OwnerSource, filter.TextView, vsTextLines as IVsExpansion, handler.c1, this.Span, false);
				this.ApplyToSession(session);
				filter.activeSession = session;
			}
		}
	}

	internal class InsertExpansionAction : ExpansionAction
	{
		internal VsExpansion Expansion;

		protected override void ApplyToSession(ExpansionSession session)
		{
			session.OnItemChosen(this.Expansion.title, this.Expansion.path);
		}
	}

	internal class InsertSnippetAction : ExpansionAction
	{
		public string SnippetXml;

		protected override void ApplyToSession(ExpansionSession session)
		{
			session.InsertSnippetXml(this.SnippetXml);
		}
	}

	/// <summary>
	/// Forwards a command to the project hierarchy item of the document. A null Hierarchy makes
	/// both members report failure.
	/// </summary>
	private struct HierarchyCommandTarget
	{
		public IVsUIHierarchy Hierarchy;

		public uint ItemId;

		public int QueryStatus(ref Guid commandGroup, uint commandId)
		{
			if (this.Hierarchy == null)
				return 0;
			// Queries a single command. The returned flags come from the one OLECMD entry the
			// hierarchy fills in.
			Microsoft.VisualStudio.OLE.Interop.OLECMD[] array = new Microsoft.VisualStudio.OLE.Interop.OLECMD[]
			{
				new Microsoft.VisualStudio.OLE.Interop.OLECMD
				{
					cmdID = commandId
				}
			};
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(this.Hierarchy.QueryStatusCommand(this.ItemId, ref commandGroup, 1u, array, IntPtr.Zero)))
				return (int)array[0].cmdf;

			return 0;
		}
		public int Exec(ref Guid commandGroup, uint commandId)
		{
			if (this.Hierarchy == null)
				return -2147467259;
			return this.Hierarchy.ExecCommand(this.ItemId, ref commandGroup, commandId, 0u, IntPtr.Zero, IntPtr.Zero);
		}
	}

	/// <summary>
	/// Receives the editor's snippet callbacks for one insertion. It starts the insertion,
	/// remembers the resulting IVsExpansionSession while it is live, and ends it on cancel, dispose
	/// or a new insertion.
	/// </summary>
	internal class ExpansionSession : IVsExpansionClient, IDisposable
	{
		private readonly IVsExpansion expansion;

		private readonly Guid languageGuid;

		private readonly TextSpan span;

		/// <summary>
		/// Non-null only while an expansion is live. EndExpansion and EndSession clear it, and
		/// GoToField and TryCancel check it.
		/// </summary>
		private IVsExpansionSession session;

		private CppSource source;

		private IVsTextView textView;

		private readonly bool surround;

		/// <summary>
		/// In surround mode, the text of span captured before insertion. OnAfterInsertion puts it
		/// back into the snippet.
		/// </summary>
		private string surroundedText;

		private bool insertedFromXml;

		public ExpansionSession(CppSource source, IVsTextView textView, IVsExpansion expansion, Guid languageGuid, TextSpan span, bool surround)
		{
			this.expansion = expansion;
			this.languageGuid = languageGuid;
			this.source = source;
			this.textView = textView;
			this.span = span;
			this.surround = surround;
		}

		public int EndExpansion()
		{
			this.session = null;
			return 0;
		}

		public int FormatSpan(IVsTextLines buffer, TextSpan[] spans)
		{
			CppEditorHandler handler = this.source.Host.u;
			if (handler != null)
			{
				// Parse mode 1 is passed here, while the buffer-change path in HandlePostExec
				// passes 0. The edits are applied only if the view's editor context is available.
				IEnumerable<ExtractedEdit> enumerable = handler.g_2(this.source.GetViewContext(this.textView), VsTextLinesExtensions.ToSourceRange(spans[0]), (ParseMode)1, out SourceRange? sourceRange);
				if (enumerable != null)
				{
					TextViewEditor editor = this.source.GetViewContext(this.textView);
					if (editor == null)
						return 0;
					kv4.c(editor, enumerable, sourceRange, null);
				}
			}
			return 0;
		}

		public int GetExpansionFunction(IXMLDOMNode xmlFunctionNode, string fieldName, out IVsExpansionFunction function)
		{
			function = null;
			return 0;
		}

		public int IsValidKind(IVsTextLines buffer, TextSpan[] spans, string kind, out int isValid)
		{
			// Accepts every snippet kind. IsValidType below likewise accepts every type.
			isValid = 1;
			return 0;
		}

		public int IsValidType(IVsTextLines buffer, TextSpan[] spans, string[] types, int typeCount, out int isValid)
		{
			isValid = 1;
			return 0;
		}

		public int OnAfterInsertion(IVsExpansionSession insertedSession)
		{
			// Puts the captured selection at the snippet's end point and formats the text that
			// replaced it. If the end span or buffer cannot be read, the snippet stays as it was
			// inserted.
			if (this.surround && this.surroundedText != null)
			{
				TextSpan[] array = new TextSpan[1];
				IVsTextLines vsTextLines;
				if (Microsoft.VisualStudio.ErrorHandler.Succeeded(insertedSession.GetEndSpan(array)) && Microsoft.VisualStudio.ErrorHandler.Succeeded(this.textView.GetBuffer(out vsTextLines)))
				{
					IntPtr intPtr = Marshal.StringToBSTR(this.surroundedText);
					TextSpan[] array2 = new TextSpan[1];
					int num = vsTextLines.ReplaceLines(array[0].iStartLine, array[0].iStartIndex, array[0].iEndLine, array[0].iEndIndex, intPtr, this.surroundedText.Length, array2);
					Marshal.FreeBSTR(intPtr);
					if (Microsoft.VisualStudio.ErrorHandler.Succeeded(num))
						this.FormatSpan(vsTextLines, array2);
				}
			}
			return 0;
		}

		public int OnBeforeInsertion(IVsExpansionSession insertedSession)
		{
			return 0;
		}

		/// <summary>
		/// Must run before inserting: any live expansion is ended with the caret left in place, and
		/// the text is captured before the insertion overwrites span.
		/// </summary>
		private void PrepareInsertion()
		{
			this.EndSession(true);
			if (this.surround)
				this.textView.GetTextStream(this.span.iStartLine, this.span.iStartIndex, this.span.iEndLine, this.span.iEndIndex, out this.surroundedText);
		}

		public int OnItemChosen(string title, string path)
		{
			this.PrepareInsertion();
			return this.expansion.InsertNamedExpansion(title, path, this.span, this, this.languageGuid, 0, out this.session);
		}

		public void InsertSnippetXml(string xml)
		{
			this.PrepareInsertion();
			DOMDocument dOMDocument = new DOMDocumentClass();
			// External references in the snippet XML are not resolved. Malformed XML throws before
			// any insertion starts.
			dOMDocument.resolveExternals = false;
			if (!dOMDocument.loadXML(xml))
				throw new Exception("Failed to load snippet contents");

			this.insertedFromXml = true;
			this.expansion.InsertSpecificExpansion(dOMDocument.documentElement, this.span, this, this.languageGuid, "snippet", out this.session);
		}

		/// <summary>
		/// Uses the line break after line firstLine - 1 as the model, or "\r\n" when firstLine is 0
		/// or 1 or that text cannot be read. Each line in the inclusive range whose trailing break
		/// differs is replaced with the model.
		/// </summary>
		public void FormatLines(int firstLine, int lastLine)
		{
			IVsTextLines vsTextLines;
			if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(this.textView.GetBuffer(out vsTextLines)))
				return;
			int num;
			if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(vsTextLines.GetLineCount(out num)))
				return;
			string text = "\r\n";
			int num2 = firstLine - 1;
			int pnLineLength;
			string pbstrLineText;
			if (num2 > 0 && Microsoft.VisualStudio.ErrorHandler.Succeeded(vsTextLines.GetLengthOfLine(num2, out pnLineLength)) && Microsoft.VisualStudio.ErrorHandler.Succeeded(vsTextLines.GetLineText(num2, pnLineLength, num2 + 1, 0, out pbstrLineText)))
				text = pbstrLineText;
			IntPtr intPtr = Marshal.StringToBSTR(text);
			try
			{
				for (int num3 = firstLine; num3 <= lastLine; num3++)
				{
					string text2;
					if (Microsoft.VisualStudio.ErrorHandler.Succeeded(vsTextLines.GetLengthOfLine(num3, out pnLineLength)) && Microsoft.VisualStudio.ErrorHandler.Succeeded(vsTextLines.GetLineText(num3, pnLineLength, num3 + 1, 0, out text2)) && !(text2 == text))
					{
						TextSpan[] array = new TextSpan[1];
						vsTextLines.ReplaceLines(num3, pnLineLength, num3 + 1, 0, intPtr, text.Length, array);
					}
				}
			}
			finally
			{
				Marshal.FreeBSTR(intPtr);
			}
		}

		/// <summary>
		/// If only spaces and tabs come before the caret on its line, for example a caret at column
		/// 8 after eight spaces, the caret moves to column 0 and the source's auto indent sets the
		/// indentation. Otherwise nothing changes.
		/// </summary>
		public int PositionCaretForEditing(IVsTextLines buffer, TextSpan[] spans)
		{
			int iLine;
			int num;
			if (Microsoft.VisualStudio.ErrorHandler.Failed(this.textView.GetCaretPos(out iLine, out num)))
				return 0;
			this.textView.GetTextStream(iLine, 0, iLine, num, out string text);
			if (text == null)
				return 0;
			foreach (char c in text)
			{
				if (c != ' ' && c != '\t')
					return 0;
			}
			this.textView.SetCaretPos(iLine, 0);
			this.source.ApplyAutoIndent(this.textView);
			return 0;
		}

		public void Dispose()
		{
			if (this.session != null)
				this.EndSession(true);
		}

		/// <summary>
		/// Returns false when no expansion is live, so the caller lets the Tab command continue.
		/// </summary>
		public bool GoToField(bool previous)
		{
			if (this.session == null)
				return false;
			if (previous)
				this.session.GoToPreviousExpansionField();
			else
				this.session.GoToNextExpansionField(0);
			return true;
		}

		public bool TryCancel()
		{
			if (this.session != null)
			{
				this.EndSession(false);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Passes leaveCaret to the session as 1 or 0. Clearing the field afterwards makes repeated
		/// calls harmless.
		/// </summary>
		private void EndSession(bool leaveCaret)
		{
			if (this.session == null)
				return;
			this.session.EndCurrentExpansion(leaveCaret ? 1 : 0);
			this.session = null;
			this.insertedFromXml = false;
		}
	}

	/// <summary>
	/// PreExecution actions run in HandlePreExec only for command 4. PostExecution actions run in
	/// HandlePostExec after any command.
	/// </summary>
	internal enum ActionTiming
	{
		PreExecution,
		PostExecution
	}

}
