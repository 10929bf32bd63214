/*
 * Adapts the Visual Studio managed-package Source to one C++ text buffer, passing editor events to
 * a project handler reached through Context and to a parse engine reached through CppService.
 * Commands enter through OnCommand, which holds the typed character in lastTypedChar only while
 * the base handler runs, so CreateAuthoringSink, IsWordStartAt and MethodTip can tell user typing
 * from editor-made edits. BeginParse starts a check parse that ends in OnBackgroundParseComplete,
 * which pushes tokens, errors and outlining regions back into the buffer. Brace matching and
 * method tips use their own callbacks, which ignore results whose timestamp no longer equals
 * ChangeCount. Outlining regions arrive through ApplyHiddenRegions or
 * CppAuthoringSink.AddHiddenRegions, and both refill _hiddenLineSpans, the set that
 * CollapseToDefinitions reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using CppProjectEngine.Parser;

internal class CppSource : Microsoft.VisualStudio.Package.Source, ISourceWrapper
{
	protected Microsoft.VisualStudio.Package.CommentInfo CommentFormat;
	public readonly string SourceFilePath;
	public readonly CppEditorExtension Context;
	public CodeChange PendingParse;
	/// <summary>
	/// Client data stamped on every hidden region this class creates; CollapseToDefinitions
	/// enumerates regions by this value, so outlining owned by other clients is left alone.
	/// </summary>
	public readonly uint HiddenRegionCookie;
	private bool mQuickInfoEnabled;
	private TextLineChange[] lastChangeLineTextArray;
	private CompletionSet currentCompletion;
	private char lastTypedChar = '\0';		//Will be '\0' if the last char was typed not by the user (e.g. by the editor)
	private Microsoft.VisualStudio.Package.MethodData lastMethodData;
	/// <summary>
	/// Spans from the latest completed brace-match parse; MatchBraces reuses them to highlight at
	/// once while a fresh parse runs.
	/// </summary>
	private HighlightState lastHighlightState;
	public VSConstants.VSStd97CmdID CommandId;
	private SpanListener _spanListener;
	internal EditOperations.Edit pendingEdit;
	internal ParseTimer parseTiming;
	internal DateTime lastChangeTime;
	private TextRegionMargin _textRegionMargin;
	private readonly bool _legacyCompletionFlag;
	private ICompletionSession _completionSession;
	internal IActiveState activeState;
	private OutlineAdapter _outlineAdapter;

	public IWrapperHost CppService
	{
		get { return (IWrapperHost)base.LanguageService; }
	}

	public event EventHandler Disposed;

	public bool QuickInfoEnabled
	{
		get { return mQuickInfoEnabled; }
		private set { mQuickInfoEnabled = value; }
	}

	/// <summary>
	/// Only ever sets QuickInfoEnabled to true; a parser that lacks advanced quick-info support
	/// leaves the current value unchanged.
	/// </summary>
	public bool TryEnableQuickInfo()
	{
		QuickInfoParser parser = CppService?.Engine?.Parser as QuickInfoParser;
		if (parser != null && parser.Supports<AdvancedQuickInfoRequest>())
		{
			QuickInfoEnabled = true;
			return true;
		}
		return false;
	}

	public readonly SourceMetrics Metrics = new SourceMetrics();
	/// <summary>
	/// Position of the last authoring sink that passed the word-start check, or -1 for none;
	/// IsWordStartAt accepts the column just to its right on the same line.
	/// </summary>
	private int lastParsedLine = -1;
	private int lastParsedColumn = -1;
	/// <summary>
	/// Spans of regions flagged CollapseToDefinition, cleared and refilled each time a new region
	/// set is applied.
	/// </summary>
	private HashSet<TextSpan> _hiddenLineSpans = new HashSet<TextSpan>();

	public CppSource(IWrapperHost service, IVsTextLines textLines, Microsoft.VisualStudio.Package.Colorizer colorizer, Microsoft.VisualStudio.Package.CommentInfo info, CppEditorExtension extension)
		: base((LanguageService)service, textLines, colorizer)
	{
		CommentFormat = info;
		Context = extension;

		// A change of quick-info provider drops the span listener so UpdateSpanListener builds a
		// new one.
		extension.QuickInfoProviderChanged += OnQuickInfoProviderChanged;

		SourceFilePath = GetFilePath();
		UpdateSpanListener();

		_textRegionMargin = TextRegionMargin.Attach(textLines);
		_textRegionMargin?.SetProvider<ITextRegion>(extension?.Project?.Host);

		try
		{
			// Reads a private static field of the base Source by reflection so that regions carry
			// the same client data as the base class uses; if the field is missing or the lookup
			// throws, a fixed value is used instead.
			object value = typeof(Microsoft.VisualStudio.Package.Source).GetField("HiddenRegionCookie", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			HiddenRegionCookie = Convert.ToUInt32(value);
		}
		catch
		{
			HiddenRegionCookie = 0x19;
		}
	}

	private void OnQuickInfoProviderChanged(object sender, EventArgs e)
	{
		_spanListener = null;
		UpdateSpanListener();
	}

	public void CollapseToDefinitions()
	{
		IVsEnumHiddenRegions itr;
		var ht = GetHiddenTextSession();
		var aspan = new[] { GetDocumentSpan() };
		// Enumerates, over the whole document, only the hidden regions whose client data equals
		// HiddenRegionCookie.
		ErrorHandler.ThrowOnFailure(ht.EnumHiddenRegions((uint)FIND_HIDDEN_REGION_FLAGS.FHR_BY_CLIENT_DATA, HiddenRegionCookie, aspan, out itr));

		IVsHiddenRegion[] prgHiddenRegion = new IVsHiddenRegion[1];

		// The compound action groups every state change made in the loop into one undo unit.
		using (new Microsoft.VisualStudio.Package.CompoundAction(this, "CollapseToDefinitions"))
		{
			uint celt;
			// Fetches one region at a time and stops as soon as Next returns anything other than
			// S_OK or yields no element.
			while (itr.Next(1, prgHiddenRegion, out celt) == VSConstants.S_OK && celt == 1)
			{
				uint pdwState;
				prgHiddenRegion[0].GetState(out pdwState);
				if ((pdwState & (uint)HIDDEN_REGION_STATE.hrsExpanded) == (uint)HIDDEN_REGION_STATE.hrsExpanded)
				{
					TextSpan[] aHiddenRegionSpan = new TextSpan[1];
					ErrorHandler.ThrowOnFailure(prgHiddenRegion[0].GetSpan(aHiddenRegionSpan));
					// Only regions that are currently expanded and were recorded as
					// collapse-to-definition are changed; all other regions keep their state.
					if (_hiddenLineSpans.Contains(aHiddenRegionSpan[0]))
					{
						// XOR with 1 toggles only the lowest bit of the state read above and
						// leaves any other state bits as they were.
						pdwState = (uint)(pdwState ^ 1);
						ErrorHandler.ThrowOnFailure(prgHiddenRegion[0].SetState(pdwState, (uint)CHANGE_HIDDEN_REGION_FLAGS.chrDefault));
					}
				}
			}
		}
	}

	public override string GetFilePath()
	{
		return CppService?.GetFilePath(GetTextLines());
	}

	void UpdateSpanListener()
	{
		_textRegionMargin?.SetProvider<ITextRegion>(Context?.Project?.Host);
		// The margin provider is refreshed on every call, but the listener is built only once;
		// OnQuickInfoProviderChanged nulls it to force a rebuild.
		if (_spanListener != null)
			return;
		IVariableScope scope = Context?.Project?.Tokenizer;
		if (scope != null)
		{
			// Registers this instance in the buffer's service container as CppSource, and also as
			// ISourceWrapper when the container does not yet hold a SpanListener.
			BufferServiceContainer container = new BufferServiceContainer(GetTextLines());
			_spanListener = container.GetService(typeof(SpanListener)) as SpanListener;
			container.SetService(typeof(CppSource), this);
			if (_spanListener == null)
				container.SetService(typeof(ISourceWrapper), this);
		}
		_spanListener?.Update(scope);
	}

	public override Microsoft.VisualStudio.Package.CommentInfo GetCommentFormat()
	{
		return CommentFormat;
	}

	private void FixCommentSpan(ref TextSpan span)
	{
		if (span.iEndIndex == 0 && span.iEndLine > span.iStartLine)
		{
			try
			{
				span.iEndLine--;
				span.iEndIndex = GetLineLength(span.iEndLine);
			}
			catch { }
		}
	}

	public override TextSpan CommentSpan(TextSpan span)
	{
		// The project handler gets the first chance; when TryInsert returns true, its adjusted
		// span is returned and base commenting is skipped. A missing project counts as false.
		if (Context?.Project?.TryInsert(GetParseContext(null), ref span, true) ?? false)
			return span;
		FixCommentSpan(ref span);
		return base.CommentSpan(span);
	}
	public override TextSpan UncommentSpan(TextSpan span)
	{
		// The caller's span is saved before TryInsert can change it through ref, so the handled
		// path returns the original range rather than the adjusted one.
		var originalSpan = SpanUtils.TextSpanToSpan(span);
		if (Context?.Project?.TryInsert(GetParseContext(null), ref span, false) ?? false)
			return SpanUtils.SpanToTextSpan(originalSpan);

		FixCommentSpan(ref span);
		return base.UncommentSpan(span);
	}
	public override Microsoft.VisualStudio.Package.AuthoringSink CreateAuthoringSink(Microsoft.VisualStudio.Package.ParseReason reason, int line, int col)
	{
		if (reason == ParseReason.Goto)
			CppService?.Engine?.DebugLogger?.Log("Preparing for GoTo parsing", LogSeverity.Normal);

		bool startOfWordCheckPassed = false;
		// Only the four completion-related reasons run the word-start check; every other reason
		// gets a sink with highlightEnabled false and leaves lastParsedLine and lastParsedColumn
		// untouched.
		switch (reason)
		{
			case ParseReason.MemberSelect:
			case ParseReason.MemberSelectAndHighlightBraces:
			case ParseReason.CompleteWord:
			case ParseReason.DisplayMemberList:
				// The third argument is false only for MemberSelectAndHighlightBraces, and only a
				// false value lets the token-continuation rule in IsWordStartAt apply.
				startOfWordCheckPassed = IsWordStartAt(line, col, reason != ParseReason.MemberSelectAndHighlightBraces);
				if (startOfWordCheckPassed)
				{
					lastParsedLine = line;
					lastParsedColumn=col;
				}
				else
					lastParsedLine = lastParsedColumn = -1;
				break;
		}
		return new CppAuthoringSink(this, reason, line, col, CppService.Preferences.MaxErrorMessages, startOfWordCheckPassed);
	}

	/// <summary>
	/// Tries three tests in turn: a real identifier start; a continuation right after the character
	/// the user just typed, when the next character is also a token character; or the column
	/// directly after the last accepted position on the same line while the user is typing, e.g.
	/// accepted at (4,10), then (4,11) passes.
	/// </summary>
	internal bool IsWordStartAt(int line, int column, bool validateNonAlphaLikeTokens)
	{
		bool result = false;
		try
		{
			string text = GetLine(line);
			result = TextUtils.StartsCodeIdentifier(text, column);
			// The bounds column >= 1 and column < text.Length keep both text[column - 1] and
			// text[column] in range.
			if (!result && text != null && column >=1 && column < text.Length && lastTypedChar == text[column - 1] && !validateNonAlphaLikeTokens && TextUtils.IsNonSpaceTokenCharacter(text[column]))
			{
				//Allow word continuation, e.g. this.Field->|Value, except for trivial cases like len()->
				if(column < 2 || !TextUtils.IsNonSpaceTokenCharacter(text[column - 2]))
                    result = true;
			}
			// The lastParsedColumn != -1 test stops a reset position from matching column 0, since
			// -1 == 0 - 1.
			if(!result && lastParsedLine == line && lastParsedColumn == column - 1 && lastParsedColumn != -1 && lastTypedChar != 0)
			{
				result = true;
			}
			if (!result)
				CppService?.Engine?.DebugLogger.Log($"Creating non-word-start authoring sink (text=\"{text}\", col={column}, lastLine={lastParsedLine}, lastCol={lastParsedColumn}, ch={(int)lastTypedChar})", LogSeverity.Normal);
		}
		catch (Exception ex)
		{
			CppService?.Engine?.DebugLogger.Log(ex, "Failed to determine start-of-word status", ExceptionLogMode.Default);
		}
		return result;
	}
	public override void Dispose()
	{
		// PendingParse is swapped to null atomically, so code reading it on another thread sees
		// either the old request or null.
		Interlocked.Exchange(ref PendingParse, null);
		if (_spanListener != null)
		{
			_spanListener.Detach();
			_spanListener = null;
		}

		base.Dispose();

		// Disposed fires only after base cleanup has finished.
		if (Disposed != null)
			Disposed(this, EventArgs.Empty);
	}

	public TextLineChange[] LineChanges
	{
		get { return lastChangeLineTextArray; }
		private set { lastChangeLineTextArray = value; }
	}

	public bool ShouldSuppressTyping { get { return false; } }

	public override void OnChangeLineText(TextLineChange[] lineChange, int last)
	{
		base.OnChangeLineText(lineChange, last);
		LineChanges = lineChange;
		// Only the first change entry is passed to the project handler; any later entries are kept
		// only through LineChanges.
		if (lineChange != null && lineChange.Length != 0)
		{
			ISourceFileHandler handler = Context.Project;
			SourceCoordinates start = new SourceCoordinates(lineChange[0].iStartLine, lineChange[0].iStartIndex);
			SourceCoordinates oldEnd = new SourceCoordinates(lineChange[0].iOldEndLine, lineChange[0].iOldEndIndex);
			SourceCoordinates newEnd = new SourceCoordinates(lineChange[0].iNewEndLine, lineChange[0].iNewEndIndex);
			IErrorSink change = new IErrorSink(start, oldEnd, newEnd);
			TextViewEditor editor = GetParseContext(null);
			handler?.Initialize(editor, editor?.GetSnapshot(), change);
		}
		// The change time is stamped even when no change entries were supplied.
		lastChangeTime = DateTime.Now;
	}

	public override CompletionSet CreateCompletionSet()
	{
		// The created set is kept in currentCompletion so Completion and IsCompletionActive can
		// inspect it later.
		if (CppService.Engine.SupportsExtendedCompletionInterfaces)
			return currentCompletion = new VisualGDBCompletionSet(CppService.GetImageList(), this);
		return currentCompletion = base.CreateCompletionSet();
	}

	internal TextViewEditor GetParseContext(IVsTextView textView)
	{
		return Context.Views.GetEditor(textView);
	}

	public override void OnCommand(IVsTextView textView, VSConstants.VSStd2KCmdID command, char ch)
	{
		ISourceFileHandler handler = Context.Project;
		// Typing, backspace, tab and return reach the project handler as the characters ch, '\b',
		// '\t' and '\n', before the base class processes the command.
		if (command == VSConstants.VSStd2KCmdID.TYPECHAR)
			handler?.Attach(GetParseContext(textView), ch);
		else if (command == VSConstants.VSStd2KCmdID.BACKSPACE)
			handler?.Attach(GetParseContext(textView), '\b');
		else if (command == VSConstants.VSStd2KCmdID.TAB)
			handler?.Attach(GetParseContext(textView), '\t');
		else if (command == VSConstants.VSStd2KCmdID.RETURN)
			handler?.Attach(GetParseContext(textView), '\n');

		// The finally block resets lastTypedChar to '\0' after base.OnCommand returns or throws,
		// so the field is non-zero only while a typed character is being handled.
		try
		{
			if (command == VSConstants.VSStd2KCmdID.TYPECHAR)
			{
				if (ShouldSuppressTyping)
					return;
				lastTypedChar = ch;
			}
			base.OnCommand(textView, command, ch);
		}
		finally
		{
			lastTypedChar = '\0';
		}
	}

	public override void Completion(IVsTextView textView, TokenInfo info, ParseReason reason)
	{
		// For member-select reasons, a displayed extended completion set that refuses retriggering
		// causes the request to be dropped, so the visible list is not rebuilt.
		if (reason == ParseReason.MemberSelectAndHighlightBraces || reason == ParseReason.MemberSelect)
		{
			if (currentCompletion?.IsDisplayed ?? false)
			{
				VisualGDBCompletionSet completionSet = currentCompletion as VisualGDBCompletionSet;
				if (completionSet != null && !completionSet.AllowsRetrigger)
					return;
			}
		}

		if (CppService?.Engine?.ShouldCancelParse(reason) ?? false)
			return;

		base.Completion(textView, info, reason);
	}

	public int GetLineColorState(int line)
	{
		// Returns 0 when the buffer lacks the color-state interface or the query fails.
		IVsTextColorState colorState = GetTextLines() as IVsTextColorState;
		if (colorState == null)
			return 0;
		int state;
		if (ErrorHandler.Failed(colorState.GetColorStateAtStartOfLine(line, out state)))
			return 0;
		return state;
	}

	public override Microsoft.VisualStudio.Package.MethodData CreateMethodData()
	{
		// The created method data is kept so OnMethodTipParsed can refresh the same tip when its
		// parse finishes.
		return lastMethodData = base.CreateMethodData();
	}

	private void OnMethodTipParsed(ParseRequest request)
	{
		try
		{
			// A timestamp different from ChangeCount means the buffer changed after the parse
			// started, so a displayed tip is closed instead. A current parse with no overloads
			// dismisses the completor.
			if (request.Timestamp == ChangeCount && lastMethodData != null)
			{
				ParameterCatalog methods = request.Scope.GetMethods(request.Line, request.Col, null) as ParameterCatalog;
				if (methods != null && methods.GetCount() > 0)
				{
					lastMethodData.Refresh(request.View, methods, methods.Index, TextLinesExtensions.ToTextSpan(methods.Delimiters.CloseDelimiter));
					return;
				}
				DismissCompletor();
			}
			else if (lastMethodData != null && lastMethodData.IsDisplayed)
				lastMethodData.Close();
		}
		catch { }
	}

	public override void MethodTip(IVsTextView textView, int line, int index, TokenInfo info)
	{
		// While the character being typed is a non-space token character, no method-tip parse is
		// started.
		if (TextUtils.IsNonSpaceTokenCharacter(lastTypedChar))
			return;
		BeginParse(line, index, info, ParseReason.MethodTip, textView, new ParseResultHandler(OnMethodTipParsed));
	}

	public override void MatchBraces(IVsTextView textView, int line, int index, TokenInfo info)
	{
		// When the project is ready, cached spans for the same token start and line are
		// highlighted at once, and a new parse then replaces them; otherwise the base brace
		// matching runs.
		if (Context.Project != null && Context.Project.IsReady)
		{
			HighlightState state = lastHighlightState;
			if (state != null && state.Token != null && info != null && state.Token.StartIndex == info.StartIndex && state.Line == line && state.Spans != null)
				textView.HighlightMatchingBrace((uint)CppService.Preferences.HighlightMatchingBraceFlags, (uint)state.Spans.Length, state.Spans);

			BeginParse(line, index, info, ParseReason.HighlightBraces, textView, new ParseResultHandler(OnBraceMatchParsed));
			return;
		}
		base.MatchBraces(textView, line, index, info);
	}

	private void OnBraceMatchParsed(ParseRequest request)
	{
		try
		{
			// Only a current parse whose sink is a CppAuthoringSink that collected match spans
			// updates the cache and the highlight; any failure is swallowed.
			if (CppService != null && request.Timestamp == ChangeCount && request.Sink is CppAuthoringSink && ((CppAuthoringSink)request.Sink).matchSpans != null)
			{
				TextSpan[] spans = ((CppAuthoringSink)request.Sink).matchSpans.ToArray();
				lastHighlightState = new HighlightState() { Spans = spans, Token = request.TokenInfo, Line = request.Line };
				ErrorHandler.ThrowOnFailure(request.View.HighlightMatchingBrace((uint)CppService.Preferences.HighlightMatchingBraceFlags, (uint)spans.Length, spans));
			}
		}
		catch { }
	}

	private void OnBackgroundParseComplete(ParseRequest request)
	{
		try
		{
			if (CppService == null)
				return;

			// LastParseTime is set from the request before any result is checked.
			LastParseTime = request.Timestamp;
			// Results from the sink's result store take priority; the raw sink data is used only
			// when no store result exists and the parse is still current.
			ParseResultData result = (request.Sink as CppAuthoringSink)?.hiddenRegionStore?.Resolve(new ParseRequestContext(this, request.View));
			if (result != null)
			{
				UpdateTokenData(result.Tokens);
				if (result.Errors != null)
					CppService.ReportErrors(result.Errors, GetFilePath(), result.ErrorContext);
				if (result.HiddenRegions != null)
					ApplyHiddenRegions(result.HiddenRegions);
				// After recoloring, brace matching is rerun at the caret so the highlight matches
				// the new coloring.
				if (result.RecolorNeeded)
				{
					IVsTextLines buffer;
					request.View.GetBuffer(out buffer);
					(buffer as IVsTextColorState)?.ReColorizeLines(-1, -1);
					try
					{
						int line, column;
						if (ErrorHandler.Succeeded(request.View.GetCaretPos(out line, out column)))
							MatchBraces(request.View, line, column, GetTokenInfo(line, column));
					}
					catch { }
				}
			}
			else if (request.Timestamp == ChangeCount)
			{
				if (CppService?.TokenIndex != null)
				{
					CppAuthoringSink sink = request.Sink as CppAuthoringSink;
					if (sink != null)
						UpdateTokenData(sink.tokenInfos);

					if (request.Sink.ProcessHiddenRegions)
					{
						// Reflection reads the base sink's private hiddenRegions list so the
						// regions it gathered can be applied; if the field is missing or is not an
						// ArrayList, the regions are skipped.
						var field = typeof(Microsoft.VisualStudio.Package.AuthoringSink).GetField("hiddenRegions", BindingFlags.NonPublic | BindingFlags.Instance);
						if (field != null)
						{
							object lst = field.GetValue(request.Sink);
							if (lst is ArrayList)
								ProcessHiddenRegions((ArrayList)lst);
						}
					}
				}
			}
			// Runs for both result paths, but not when CppService is null or an earlier step
			// throws, since every exception here is swallowed.
			CppService.OnParseComplete(request);
		}
		catch { }
	}

	public override void BeginParse()
	{
		// A parse starts only when the last active view exists and shows this same buffer.
		IVsTextView view = CppService.LastActiveTextView;
		if (view == null)
			return;

		IVsTextLines buffer;
		if (ErrorHandler.Failed(view.GetBuffer(out buffer)) || buffer != GetTextLines())
			return;

		IsDirty = false;
		if (CppService?.Engine?.SupportsSecondaryParsingThread ?? false)
		{
			ParseRequest request = CppService.CreateParseRequest(this, 0, 0, new TokenInfo(), GetText(), GetFilePath(), ParseReason.Check, view);
			// Stamping the request with ChangeCount lets OnBackgroundParseComplete tell a current
			// result from a stale one.
			request.Timestamp = ChangeCount;
			CppService.QueueParse(request, OnBackgroundParseComplete);
			return;
		}
		BeginParse(0, 0, new TokenInfo(), ParseReason.Check, view, new ParseResultHandler(OnBackgroundParseComplete));
	}

	public override void ReformatSpan(EditArray mgr, TextSpan span)
	{
		ISourceFileHandler handler = Context.Project;
		if (handler != null)
		{
			IVsTextLines buffer;
			ErrorHandler.ThrowOnFailure(mgr.TextView.GetBuffer(out buffer));
			int lineCount;
			ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out lineCount));
			SourceRange? selection;
			foreach (ScopeTag tag in DataExtensions.EnsureNotNull(handler.GetTokens(GetParseContext(mgr.TextView), SpanConversions.ToSourceRange(span), SearchOptions.Reformat, out selection)))
			{
				TextSpan editSpan = SpanConversions.ToTextSpan(tag.Range);
				string text = tag.Text;
				if (editSpan.iStartLine >= lineCount || editSpan.iEndLine >= lineCount)
				{
					if (lineCount == 0)
						continue;
					string lineEnding = TextLinesExtensions.GetLineEnding(buffer, lineCount - 1);
					int lastLineLength;
					ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(lineCount - 1, out lastLineLength));
					editSpan.iStartLine = lineCount - 1;
					editSpan.iStartIndex = lastLineLength;
					editSpan.iEndLine = lineCount - 1;
					editSpan.iEndIndex = lastLineLength;
					text = lineEnding + text;
				}
				mgr.Add(new EditSpan(editSpan, text));
			}
			// Edits are applied here only when the handler returned a selection, so the selection
			// can be set afterwards; otherwise they stay queued in mgr.
			if (selection.HasValue)
			{
				IVsTextView view = mgr.TextView;
				mgr.ApplyEdits();
				SelectRange(view, selection.Value);
			}
			return;
		}
		base.ReformatSpan(mgr, span);
	}

	public static void SelectRange(IVsTextView textView, SourceRange range)
	{
		// Ranges that are not valid are ignored without changing the selection.
		if (range.IsValid)
			textView.SetSelection(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset);
	}

	/// <summary>
	/// The handler supplies the indentation for the caret line and, optionally, text to insert as a
	/// new line above it.
	/// </summary>
	public bool ReindentCurrentLine(IVsTextView textView)
	{			
		ErrorHandler.ThrowOnFailure(textView.GetCaretPos(out var line, out var column));
		ISourceFileHandler handler = Context.Project;
		if (handler == null)
			return false;
		var result = handler.GetWord(GetParseContext(textView), line, out string textToInsert);
		if (result == null)
			return false;

		string lineText = GetLine(line);
		int origIndent = 0;
		// Counts the leading spaces and tabs; for "\t  x", origIndent ends at 3.
		for (; origIndent < lineText.Length; origIndent++)
			if (lineText[origIndent] != ' ' && lineText[origIndent] != '\t')
				break;

		// The line is replaced only when the indentation differs, which avoids a needless edit.
		if (result != lineText.Substring(0, origIndent))
			textView.ReplaceTextOnLine(line, 0, origIndent, result, result.Length);

		// A caret inside the old indentation moves to the end of the new indentation when nothing
		// is inserted.
		if (column < result.Length && textToInsert == null)
			textView.SetCaretPos(line, result.Length);

		if (textToInsert != null && line > 0 && ErrorHandler.Succeeded(textView.GetBuffer(out var vsbuff)))
		{
			var s = textToInsert + GetNewLine(line - 1);
			var sa = new TextSpan[1];
			// ReplaceLines takes a BSTR, which is freed in finally even if the call throws.
			var BSTRInput = Marshal.StringToBSTR(s);
			try
			{
				vsbuff.ReplaceLines(line, 0, line, 0, BSTRInput, s.Length, sa);
			}
			finally
			{
				Marshal.FreeBSTR(BSTRInput);
			}

			// Move caret at the end of the current line
			textView.SetCaretPos(line, textToInsert.Length);
		}

		return true;
	}

	public void OnScopeChanged(SpanListener listener)
	{
		UpdateSpanListener();
	}

	public void UpdateTokenData(TokenRecord[] tokens)
	{
		// Null is treated as an empty token set, so both Context and the token index are still
		// cleared.
		if (tokens == null)
			tokens = new TokenRecord[0];
		Context.Tokens = tokens;
		CppService?.TokenIndex?.Update(tokens, GetTextLines());
	}

	public override void OnHiddenRegionChange(IVsHiddenRegion region, HIDDEN_REGION_EVENT evt, int fBufferModifiable)
	{
		base.OnHiddenRegionChange(region, evt, fBufferModifiable);
	}

	public void ApplyHiddenRegions(IEnumerable<HiddenRegionInfo> regions)
	{
		// A fresh base sink serves only as a collector for region descriptions, which are then
		// applied in one batch below.
		AuthoringSink sink = new AuthoringSink(ParseReason.Check, 0, 0, 0);
		sink.ProcessHiddenRegions = true;
		_hiddenLineSpans.Clear();
		foreach (HiddenRegionInfo region in DataExtensions.EnsureNotNull(regions))
		{
			sink.AddHiddenRegion(new NewHiddenRegion()
			{
				dwBehavior = (uint)HIDDEN_REGION_BEHAVIOR.hrbEditorControlled,
				dwState = (uint)(region.IsCollapsed ? HIDDEN_REGION_STATE.hrsDefault : HIDDEN_REGION_STATE.hrsExpanded),
				iType = (int)HIDDEN_REGION_TYPE.hrtCollapsible,
				pszBanner = region.Banner,
				tsHiddenText = SpanConversions.ToTextSpan(region.Range),
				dwClient = HiddenRegionCookie,
			});
			if (region.CollapseToDefinition)
				_hiddenLineSpans.Add(SpanConversions.ToTextSpan(region.Range));
		}

		// Uses the same reflective read of hiddenRegions as OnBackgroundParseComplete; if the
		// field is not found, nothing is applied.
		var field = typeof(Microsoft.VisualStudio.Package.AuthoringSink).GetField("hiddenRegions", BindingFlags.NonPublic | BindingFlags.Instance);
		if (field != null)
		{
			object lst = field.GetValue(sink);
			if (lst is ArrayList)
				ProcessHiddenRegions((ArrayList)lst);
		}
	}

	public ParseRequest CreateParseRequestAt(int iPosition, out OffsetSpan span)
	{
		int iLine, iCol;
		// Converts the absolute position to line and column, then expresses the token's columns as
		// absolute offsets. For example, position 25 on a line starting at 20 with token columns
		// 3–8 gives a span of 23–28.
		GetLineIndexOfPosition(iPosition, out iLine, out iCol);
		int iLineStart = GetPositionOfLineIndex(iLine, 0);
		var token = GetTokenInfo(iLine, iCol);
		span = new OffsetSpan()
		{
			Start = iLineStart + token.StartIndex,
			End = iLineStart + token.EndIndex
		};

		var view = CppService.LastActiveTextView;
		// Throws when no view is known, because the parse request needs one.
		if (view == null)
			throw new Exception("Last known active text view not defined");
		return CppService.CreateParseRequest(this, iLine, iCol, token, GetText(), GetFilePath(), ParseReason.Goto, view);
	}

	public ParsedSource ParseSourceAt(int iPosition)
	{
		var request = CreateParseRequestAt(iPosition, out var span);
		// Throws when the engine returns nothing or a result that is not a ParsedSource.
		var ret = CppService.ParseSource(request) as ParsedSource;
		if (ret == null)
			throw new Exception("Source parse failed");
		return ret;
	}

	[Obsolete("Use 'IsCompletionSessionActive()' instead", true)]
	public bool LegacyCompletionFlag
	{
		get { return _legacyCompletionFlag; }
	}

	/// <summary>
	/// Counts as active if the base completor is up, the extended completion set holds a session,
	/// or the optional activeState reports active.
	/// </summary>
	public bool IsCompletionActive()
	{
		if (IsCompletorActive)
			return true;
		if ((currentCompletion as VisualGDBCompletionSet)?.CurrentCompletionSession != null)
			return true;
		return activeState?.IsActive ?? false;
	}

	public ICompletionSession CompletionSession
	{
		get { return _completionSession; }
		set { _completionSession = value; }
	}

	public bool IsAnyUiActive()
	{
		if (IsCompletionActive())
			return true;

		// A completion session still waiting for a parse also counts as active UI.
		if (CompletionSession?.HasPendingParse ?? false)
			return true;

		return false;
	}

	public void SetPendingEdit(string text, SourceRange range)
	{
		// Holds a single pending replace edit; a later call overwrites the earlier one.
		pendingEdit = new EditOperations.ReplaceEdit() { Text = text, Span = SpanConversions.ToTextSpan(range), Kind = EditOperations.EditKind.Replace };
	}

	public void AttachOutliner(IOutliner outliner)
	{
		// The adapter is looked up from the buffer's service container once per instance and
		// reused for later outliners.
		if (_outlineAdapter == null)
			_outlineAdapter = new BufferServiceContainer(GetTextLines()).GetService(typeof(OutlineAdapter)) as OutlineAdapter;
		_outlineAdapter?.Attach(outliner);
	}

	/// <summary>
	/// Sink that gathers match spans, token records and parse results for one parse, plus the
	/// word-start result passed in as highlightEnabled.
	/// </summary>
	public class CppAuthoringSink : Microsoft.VisualStudio.Package.AuthoringSink
	{
		public readonly CppSource Owner;
		internal TokenRecord[] tokenInfos;
		internal List<TextSpan> matchSpans;
		public readonly bool highlightEnabled;
		internal IParseResultStore hiddenRegionStore;

		public CppAuthoringSink(CppSource owner, Microsoft.VisualStudio.Package.ParseReason reason, int line, int col, int maxErrorMessages, bool startOfWordCheckPassed)
			: base(reason, line, col, maxErrorMessages)
		{
			this.Owner = owner;
			this.highlightEnabled = startOfWordCheckPassed;
		}

		public void CollectMatchSpans(TextSpan[] spans)
		{
			// Null or empty input is ignored, so matchSpans stays null unless at least one span is
			// collected.
			if ((spans?.Length ?? 0) == 0)
				return;

			// The spans are added later, on the host dispatcher; spans that are not valid for the
			// owner's buffer are dropped.
			ExtensibilityHelper.Host.GetDispatcher().Post(() =>
			{
				try
				{
					foreach (var span in spans)
					{
						if (TextSpanHelper.ValidSpan(Owner, span))
						{
							if (matchSpans == null)
								matchSpans = new List<TextSpan>();
							matchSpans.Add(span);
						}
					}
				}
				catch { }
			});
		}

		internal void SetTokenInfos(TokenRecord[] infos)
		{
			tokenInfos = infos;
		}

		public void AddHiddenRegions(List<HiddenRegionInfo> regions)
		{
			try
			{
				if (regions == null)
					return;

				// Clears the owner's collapse-to-definition set even when the list is empty; a
				// null list leaves the set untouched.
				Owner._hiddenLineSpans.Clear();
				foreach (var region in regions)
				{
					// ProcessHiddenRegions is switched on only once there is at least one region.
					ProcessHiddenRegions = true;
					AddHiddenRegion(new NewHiddenRegion()
					{
						dwBehavior = (uint)HIDDEN_REGION_BEHAVIOR.hrbEditorControlled,
						dwState = (uint)(region.IsCollapsed ? HIDDEN_REGION_STATE.hrsDefault : HIDDEN_REGION_STATE.hrsExpanded),
						iType = (int)HIDDEN_REGION_TYPE.hrtCollapsible,
						pszBanner = region.Banner,
						tsHiddenText = SpanConversions.ToTextSpan(region.Range),
						dwClient = Owner.HiddenRegionCookie,
					});
					if (region.CollapseToDefinition)
						Owner._hiddenLineSpans?.Add(SpanConversions.ToTextSpan(region.Range));
				}
			}
			catch { }
		}
	}

	/// <summary>
	/// Snapshot of the last brace-match result, keyed by token and line so MatchBraces can tell
	/// whether it still applies.
	/// </summary>
	private class HighlightState
	{
		public TextSpan[] Spans;
		public TokenInfo Token;
		public int Line;
	}

	/// <summary>
	/// ElapsedMilliseconds uses the two stored stamps, while MillisecondsSinceEnd measures against
	/// the current clock on each read.
	/// </summary>
	internal class ParseTimer
	{
		public DateTime StartTime;
		public DateTime EndTime;

		public double ElapsedMilliseconds
		{
			get { return (EndTime - StartTime).TotalMilliseconds; }
		}

		public double MillisecondsSinceEnd
		{
			get { return (DateTime.Now - EndTime).TotalMilliseconds; }
		}
	}

	/// <summary>
	/// Resolves the editor handle once, at construction, for the view the parse ran in.
	/// </summary>
	private class ParseRequestContext : IParseContext
	{
		private readonly CppSource source;
		private IVsTextView view;
		private readonly SourceHandle context;

		public SourceHandle Context
		{
			get { return context; }
		}

		public ParseRequestContext(CppSource source, IVsTextView view)
		{
			this.source = source;
			this.view = view;
			context = source.GetParseContext(view);
		}
	}

	/// <summary>
	/// Absolute character offsets into the buffer text, as filled in by CreateParseRequestAt.
	/// </summary>
	public struct OffsetSpan
	{
		public int Start;
		public int End;
	}

	public interface ICompletionSession
	{
		bool HasPendingParse { get; }
		void SetBusy(bool busy);
		IContextProvider ResolveAt(int position);
	}

	public interface IContextProvider
	{
		object GetContext();
	}

	public interface IActiveState
	{
		bool IsActive { get; }
	}
}
