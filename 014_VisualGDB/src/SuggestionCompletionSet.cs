/*
 * Drives a completion list for one text view, either through the base completion window or through
 * a custom popup bound to a CompletionSession. The popup is used when a custom presenter factory
 * is enabled and the view is not customized. In that mode Init creates a CommandFilterSession in
 * the view's command chain and a CompletionSession that may commit at once. If it does not, the
 * view is wrapped in a TextViewProxy, so the base class's UpdateCompletionStatus call opens the
 * popup instead of the standard window. Commits from both paths go through OnCommit, which asks
 * the suggestion policy to apply an expansion and uses a depth counter to block re-entry.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;
using ZalmeZa.Editor.Coordinates;

class SuggestionCompletionSet : CompletionSet
{
	CompletionSession m_ActiveSession;
	readonly CppSource m_Source;
	PresenterBuilder m_PresenterBuilder;
	SuggestionDeclarations m_Declarations;
	IVsTextView m_View;
	bool m_HasCustomView;
	bool m_UseCustomPresenter;
	int m_CommitDepth;
	bool m_Committed;

	/// <summary>
	/// The setter unsubscribes OnSessionClosed from the previous session before subscribing it to
	/// the new one, so only one session at a time is watched.
	/// </summary>
	public CompletionSession ActiveSession
	{
		get
		{
			return m_ActiveSession;
		}
		private set
		{
			if (m_ActiveSession != null)
				((IEventSource)m_ActiveSession).RemoveClosedHandler(new EventHandler(OnSessionClosed));

			m_ActiveSession = value;

			if (m_ActiveSession != null)
				((IEventSource)m_ActiveSession).AddClosedHandler(new EventHandler(OnSessionClosed));
		}
	}

	/// <summary>
	/// Close events from a session that is no longer active are ignored, so a late event from a
	/// replaced session cannot clear the current one.
	/// </summary>
	void OnSessionClosed(object sender, EventArgs e)
	{
		if (sender == (object)m_ActiveSession)
			ActiveSession = null;
	}

	public SuggestionCompletionSet(ImageList icons, CppSource s) : base(icons, s)
	{
		m_Source = s;
	}

	public override void Init(IVsTextView textView, Declarations declarations, bool fRefresh)
	{
		SuggestionCompletionSet.CommitHandler handler = new SuggestionCompletionSet.CommitHandler();
		handler.Owner = this;
		// Init expects a SuggestionDeclarations here, since the next line calls BuildSuggestions
		// on the cast result.
		m_Declarations = declarations as SuggestionDeclarations;
		SuggestionCollection suggestions = m_Declarations.BuildSuggestions(textView);
		m_View = textView;
		// A customized view turns the custom presenter off. It also switches GetInitialExtent to
		// its word-extent path.
		m_HasCustomView = m_Source.Language.GetCustomizedView(textView) != null;
		CustomPresenterProvider provider = m_Source.Language.PresenterProvider as CustomPresenterProvider;
		SuggestionPresenterFactory factory = provider != null ? provider.CustomSuggestionPresenterFactory : null;
		base.Declarations = m_Declarations;
		// The custom presenter is used only when the view is not customized, the factory exists
		// and it reports enabled. A missing provider or factory leaves the base completion window
		// in charge.
		m_UseCustomPresenter = !m_HasCustomView && (factory != null ? factory.IsEnabled : false);

		if (m_UseCustomPresenter)
		{
			// The session joins the view's command chain in its constructor, before the
			// immediate-commit attempt. Missing declarations fall back to default coordinates.
			handler.Session = new SuggestionCompletionSet.CommandFilterSession(textView, this, m_Declarations?.Coordinates ?? default(SourceCoordinates), suggestions.Dispatcher);
			CompletionSession session = new CompletionSession(suggestions, handler.Session);
			if (provider != null)
				provider.BindSessionParametersToPersistentSettings(session);

			// If TryCommitImmediately commits, nothing is shown: the commit is completed, the
			// session is disposed and the base Init is skipped.
			if (session.TryCommitImmediately(handler.Session.Source, handler.Session.StartCoordinates, fRefresh, new CompletionSession.CommitCallback(handler.TryCommitSuggestion)))
			{
				OnCommitComplete();
				((IEventSource)session).Dispose();
				return;
			}

			// Because m_View is replaced by the proxy, the base Init talks to the proxy, and the
			// proxy's UpdateCompletionStatus opens the custom popup.
			m_View = new SuggestionCompletionSet.TextViewProxy(textView, this, session, factory);
		}

		// Committed is reset before each Init, so a commit from an earlier list is not reported
		// for this one.
		Committed = false;
		// The finally block disposes the session if the proxy never showed the popup. This covers
		// a successful base Init, an exception and a plain path, so a session the popup never took
		// over is not left open.
		try
		{
			base.Init(m_View, declarations, fRefresh);
			return;
		}
		catch (System.Exception ex)
		{
			// Init errors are reported through the suggestion dispatcher and swallowed rather than
			// passed to the editor.
			if (suggestions != null)
				suggestions.Dispatcher?.ReportError(ex, "while trying to initialize completion set", LogSeverity2.Error);
			return;
		}
		finally
		{
			(m_View as SuggestionCompletionSet.TextViewProxy)?.DisposeIfNotShown();
		}
	}

	public override void Dismiss()
	{
		base.Dismiss();
	}

	public bool Committed
	{
		get
		{
			return m_Committed;
		}
		private set
		{
			m_Committed = value;
		}
	}

	/// <summary>
	/// Unwraps the proxy so that the inserter edits through the real view. Any other view is
	/// returned unchanged.
	/// </summary>
	static IVsTextView GetInnerView(IVsTextView view)
	{
		SuggestionCompletionSet.TextViewProxy proxy = view as SuggestionCompletionSet.TextViewProxy;
		if (proxy != null)
			return proxy.InnerView;
		return view;
	}

	public override int OnCommit(string pszCurText, int iCaretPos, int fSelected, ushort cCommmitCh, out string commit)
	{
		// m_CommitDepth is nonzero while the policy is applying an expansion. A nested OnCommit
		// call during that time returns S_OK with no text, so the expansion cannot re-enter the
		// commit.
		if (m_CommitDepth != 0)
		{
			commit = null;
			return VSConstants.S_OK;
		}

		try
		{
			// CommitHandler.TryCommitSuggestion passes character 0, which is accepted here
			// whatever IsCommitChar says.
			if (m_Declarations.IsCommitChar(pszCurText, fSelected, (char)cCommmitCh) || cCommmitCh == 0)
			{
				// Without a SuggestionPolicy, or when the policy does not apply the expansion,
				// control falls through to the base OnCommit, which sets commit again.
				SuggestionPolicy policy = m_Declarations.Source.Policy as SuggestionPolicy;
				if (policy != null)
				{
					// Interlocked keeps the depth count exact when commits arrive from more than
					// one thread, and the finally block always undoes the increment.
					Interlocked.Increment(ref m_CommitDepth);
					try
					{
						SuggestionCollection collection = m_Declarations?.Suggestions;
						if (collection == null)
							throw new Exception("Missing suggestion collection");

						ExpansionInserter inserter = new ExpansionInserter(m_Source, GetInnerView(m_View), collection, new SuggestionCompletionSet.TextViewSource(m_View),
							m_Declarations?.Coordinates ?? default(SourceCoordinates), pszCurText, iCaretPos, fSelected != 0, (char)cCommmitCh);

						bool applied = policy.TryApplyExpansion(inserter);
						commit = inserter.CommitText;
						if (applied)
						{
							Committed = true;
							// In custom mode the returned text is cleared.
							// CommandFilterSession.TryCommit and CommitHandler insert only
							// non-empty commit text, so they insert nothing here.
							if (m_UseCustomPresenter)
								commit = null;

							return VSConstants.S_OK;
						}
					}
					finally
					{
						Interlocked.Decrement(ref m_CommitDepth);
					}
				}
			}
		}
		catch (System.Exception ex)
		{
			// Errors from the policy or inserter are reported, and the base commit then runs as
			// the fallback.
			SuggestionDeclarations declarations = m_Declarations;
			if (declarations != null)
				declarations.Source.Dispatcher?.ReportError(ex, "while trying to commit selected suggestion", LogSeverity2.Error);
		}

		return base.OnCommit(pszCurText, iCaretPos, fSelected, cCommmitCh, out commit);
	}

	public override int GetInitialExtent(out int piLine, out int piCol, out int piLength)
	{
		// On a customized view the extent comes from the view's word extent at the caret.
		// Otherwise the base class computes it.
		if (m_HasCustomView)
		{
			int iCaretCol;
			ErrorHandler.ThrowOnFailure(m_View.GetCaretPos(out piLine, out iCaretCol));

			TextSpan[] span = new TextSpan[1];
			int res = m_View.GetWordExtent(piLine, iCaretCol, 1u, span);
			// S_FALSE means there is no word at the caret. Both column outputs are then set to the
			// caret column.
			if (res == VSConstants.S_FALSE)
			{
				piCol = piLength = iCaretCol;
				return res;
			}

			piCol = span[0].iStartIndex;
			piLength = span[0].iEndIndex;
			return res;
		}

		return base.GetInitialExtent(out piLine, out piCol, out piLength);
	}

	/// <summary>
	/// The session side of the custom presenter. It joins the view's command chain on construction
	/// and forwards every command unchanged. It turns commit requests from the CompletionSession
	/// into OnCommit calls on the owner. Dispose leaves the chain, completes the owner's commit if
	/// one was accepted, and dismisses the owner.
	/// </summary>
	private class CommandFilterSession : CompletionSessionBase, IDisposable, IOleCommandTarget
	{
		IOleCommandTarget m_NextTarget;
		readonly IVsTextView m_View;
		public readonly DispatchMode Suggestions;
		readonly SuggestionCompletionSet m_Owner;
		readonly SourceCoordinates m_Start;
		public readonly EditableSource Source;
		int m_Disposed;
		bool m_Committed;

		public SourceCoordinates StartCoordinates
		{
			get
			{
				return m_Start;
			}
		}

		public CommandFilterSession(IVsTextView view, SuggestionCompletionSet owner, SourceCoordinates start, DispatchMode suggestions)
		{
			m_Owner = owner;
			m_View = view;
			Suggestions = suggestions;
			m_Start = start;
			view.AddCommandFilter((IOleCommandTarget)this, out m_NextTarget);
			Source = new SuggestionCompletionSet.TextViewSource(view);
		}

		public bool IsDisposed
		{
			get
			{
				return m_Disposed != 0;
			}
		}

		public void Dispose()
		{
			// Interlocked.Exchange lets only the first Dispose call do the teardown, even if two
			// threads dispose at once.
			if (Interlocked.Exchange(ref m_Disposed, 1) == 0)
			{
				m_View.RemoveCommandFilter((IOleCommandTarget)this);
				m_NextTarget = null;
				if (m_Committed)
					m_Owner.OnCommitComplete();
				m_Owner.Dismiss();
			}
		}

		int IOleCommandTarget.QueryStatus(ref Guid guidGroup, uint cCmds, OLECMD[] cmds, IntPtr pText)
		{
			return m_NextTarget.QueryStatus(ref guidGroup, cCmds, cmds, pText);
		}

		int IOleCommandTarget.Exec(ref Guid guidGroup, uint id, uint cmdexe, IntPtr pIn, IntPtr pOut)
		{
			return m_NextTarget.Exec(ref guidGroup, id, cmdexe, pIn, pOut);
		}

		public CommitResult TryCommit(string text, char ch, int caretIndex, bool explicitCommit, out bool committed)
		{
			CommitResult result = default(CommitResult);
			// Backspace never commits: it returns a default result and only reports whether an
			// earlier call committed.
			if (ch != '\b')
			{
				// A caret index of -1 or an explicit commit passes 0 (not selected) to OnCommit;
				// any other case passes 1. For example, caretIndex 3 with explicitCommit false
				// gives 1.
				int selected = (caretIndex == -1 || explicitCommit) ? 0 : 1;
				string commitText;
				int res = m_Owner.OnCommit(text, caretIndex, selected, (ushort)ch, out commitText);
				bool forced = CommitResult.ForcesCommit(ch);
				// Some characters close the list even when OnCommit fails; only an accepted commit
				// counts as committed.
				if (res == VSConstants.S_OK || forced)
				{
					if (res == VSConstants.S_OK)
						m_Committed = true;
					m_Owner.Dismiss();
					// After an applied expansion in custom mode commitText is null, so only text
					// from the base commit is inserted at the caret.
					if (!string.IsNullOrEmpty(commitText))
						TextEditing.InsertAtCaret(Source, commitText, false, false);
					result = CommitResult.Create(ch, !explicitCommit);
				}
			}

			// m_Committed is only ever set to true, so this reports whether any call on this
			// session was accepted, not just the current one.
			committed = m_Committed;
			return result;
		}

		public CurrentWordResult GetCurrentWord()
		{
			SourceRange range = default(SourceRange);
			bool atWordEnd = false;
			string word = TextEditing.ExtractCurrentWord(Source, StartCoordinates, ref range, ref atWordEnd, Suggestions);

			// A word counts as an identifier only if every character passes IsIdentifierChar, so
			// an empty word stays true.
			bool isIdentifier = true;
			foreach (char c in word)
			{
				if (!CharClassifier.IsIdentifierChar(c))
					isIdentifier = false;
			}

			return new CurrentWordResult(word, range, isIdentifier);
		}
	}

	/// <summary>
	/// Passes every IVsTextView call through to the real view except UpdateCompletionStatus. The
	/// base completion set calls that method to show or hide its window, and the proxy answers it
	/// by opening or closing the custom popup for the CompletionSession.
	/// </summary>
	private class TextViewProxy : IVsTextView
	{
		public readonly IVsTextView InnerView;
		readonly CompletionSession m_Session;
		readonly SuggestionPresenterFactory m_PresenterFactory;
		readonly SuggestionCompletionSet m_Owner;
		bool m_Shown;

		public TextViewProxy(IVsTextView view, SuggestionCompletionSet owner, CompletionSession session, SuggestionPresenterFactory presenterFactory)
		{
			m_Owner = owner;
			InnerView = view;
			m_Session = session;
			m_PresenterFactory = presenterFactory;
		}

		public int AddCommandFilter(IOleCommandTarget pNewCmdTarg, out IOleCommandTarget ppNextCmdTarg)
		{
			return InnerView.AddCommandFilter(pNewCmdTarg, out ppNextCmdTarg);
		}

		public int CenterColumns(int iLine, int iLeftCol, int iColCount)
		{
			return InnerView.CenterColumns(iLine, iLeftCol, iColCount);
		}

		public int CenterLines(int iTopLine, int iCount)
		{
			return InnerView.CenterLines(iTopLine, iCount);
		}

		public int ClearSelection(int fMoveToAnchor)
		{
			return InnerView.ClearSelection(fMoveToAnchor);
		}

		public int CloseView()
		{
			return InnerView.CloseView();
		}

		public int EnsureSpanVisible(TextSpan span)
		{
			return InnerView.EnsureSpanVisible(span);
		}

		public int GetBuffer(out IVsTextLines ppBuffer)
		{
			return InnerView.GetBuffer(out ppBuffer);
		}

		public int GetCaretPos(out int piLine, out int piColumn)
		{
			return InnerView.GetCaretPos(out piLine, out piColumn);
		}

		public int GetLineAndColumn(int iPos, out int piLine, out int piIndex)
		{
			return InnerView.GetLineAndColumn(iPos, out piLine, out piIndex);
		}

		public int GetLineHeight(out int piLineHeight)
		{
			return InnerView.GetLineHeight(out piLineHeight);
		}

		public int GetNearestPosition(int iLine, int iCol, out int piPos, out int piVirtualSpaces)
		{
			return InnerView.GetNearestPosition(iLine, iCol, out piPos, out piVirtualSpaces);
		}

		public int GetPointOfLineColumn(int iLine, int iCol, POINT[] ppt)
		{
			return InnerView.GetPointOfLineColumn(iLine, iCol, ppt);
		}

		public int GetScrollInfo(int iBar, out int piMinUnit, out int piMaxUnit, out int piVisibleUnits, out int piFirstVisibleUnit)
		{
			return InnerView.GetScrollInfo(iBar, out piMinUnit, out piMaxUnit, out piVisibleUnits, out piFirstVisibleUnit);
		}

		public int GetSelectedText(out string pbstrText)
		{
			return InnerView.GetSelectedText(out pbstrText);
		}

		public int GetSelection(out int piAnchorLine, out int piAnchorCol, out int piEndLine, out int piEndCol)
		{
			return InnerView.GetSelection(out piAnchorLine, out piAnchorCol, out piEndLine, out piEndCol);
		}

		public int GetSelectionDataObject(out Microsoft.VisualStudio.OLE.Interop.IDataObject ppIDataObject)
		{
			return InnerView.GetSelectionDataObject(out ppIDataObject);
		}

		public int GetSelectionSpan(TextSpan[] pSpan)
		{
			return InnerView.GetSelectionSpan(pSpan);
		}

		public int GetTextStream(int iTopLine, int iTopCol, int iBottomLine, int iBottomCol, out string pbstrText)
		{
			return InnerView.GetTextStream(iTopLine, iTopCol, iBottomLine, iBottomCol, out pbstrText);
		}

		public IntPtr GetWindowHandle()
		{
			return InnerView.GetWindowHandle();
		}

		public int GetWordExtent(int iLine, int iCol, uint dwFlags, TextSpan[] pSpan)
		{
			return InnerView.GetWordExtent(iLine, iCol, dwFlags, pSpan);
		}

		public int HighlightMatchingBrace(uint dwFlags, uint cSpans, TextSpan[] rgBaseSpans)
		{
			return InnerView.HighlightMatchingBrace(dwFlags, cSpans, rgBaseSpans);
		}

		public int Initialize(IVsTextLines pBuffer, IntPtr hwndParent, uint InitFlags, INITVIEW[] pInitView)
		{
			return InnerView.Initialize(pBuffer, hwndParent, InitFlags, pInitView);
		}

		public int PositionCaretForEditing(int iLine, int cIndentLevels)
		{
			return InnerView.PositionCaretForEditing(iLine, cIndentLevels);
		}

		public int RemoveCommandFilter(IOleCommandTarget pCmdTarg)
		{
			return InnerView.RemoveCommandFilter(pCmdTarg);
		}

		public int ReplaceTextOnLine(int iLine, int iStartCol, int iCharsToReplace, string pszNewText, int iNewLen)
		{
			return InnerView.ReplaceTextOnLine(iLine, iStartCol, iCharsToReplace, pszNewText, iNewLen);
		}

		public int RestrictViewRange(int iMinLine, int iMaxLine, IVsViewRangeClient pClient)
		{
			return InnerView.RestrictViewRange(iMinLine, iMaxLine, pClient);
		}

		public int SendExplicitFocus()
		{
			return InnerView.SendExplicitFocus();
		}

		public int SetBuffer(IVsTextLines pBuffer)
		{
			return InnerView.SetBuffer(pBuffer);
		}

		public int SetCaretPos(int iLine, int iColumn)
		{
			return InnerView.SetCaretPos(iLine, iColumn);
		}

		public int SetScrollPosition(int iBar, int iFirstVisibleUnit)
		{
			return InnerView.SetScrollPosition(iBar, iFirstVisibleUnit);
		}

		public int SetSelection(int iAnchorLine, int iAnchorCol, int iEndLine, int iEndCol)
		{
			return InnerView.SetSelection(iAnchorLine, iAnchorCol, iEndLine, iEndCol);
		}

		public int SetSelectionMode(TextSelMode iSelMode)
		{
			return InnerView.SetSelectionMode(iSelMode);
		}

		public int SetTopLine(int iBaseLine)
		{
			return InnerView.SetTopLine(iBaseLine);
		}

		public int UpdateTipWindow(IVsTipWindow pTipWindow, uint dwFlags)
		{
			return InnerView.UpdateTipWindow(pTipWindow, dwFlags);
		}

		public int UpdateViewFrameCaption()
		{
			return InnerView.UpdateViewFrameCaption();
		}

		public TextSelMode GetSelectionMode()
		{
			return InnerView.GetSelectionMode();
		}

		public int UpdateCompletionStatus(IVsCompletionSet pCompSet, uint dwFlags)
		{
			// A null completion set means the list is being dismissed, so the custom popup closes.
			if (pCompSet == null)
			{
				// m_Shown is set on dismissal as well, so DisposeIfNotShown does not dispose the
				// session a second time.
				m_Shown = true;
				((IEventSource)m_Session).Dispose();
				return VSConstants.S_OK;
			}

			((IEventSource)m_Session).GetLogger().Log("Showing custom completion form", LogCategory.General);

			int line, startCol, endCol;
			m_Owner.GetInitialExtent(out line, out startCol, out endCol);

			POINT[] point = new POINT[1];
			// Both view queries throw on a failing HRESULT, so a position the view cannot map
			// stops the popup before it opens.
			ErrorHandler.ThrowOnFailure(InnerView.GetPointOfLineColumn(line, startCol, point));
			int lineHeight;
			ErrorHandler.ThrowOnFailure(InnerView.GetLineHeight(out lineHeight));

			// The presenter is anchored at the word start that GetInitialExtent returned. With no
			// presenter builder, a null presenter goes to the factory.
			SuggestionPresenter presenter = m_Owner.m_PresenterBuilder?.CreatePresenter(InnerView, new SourceCoordinates(line, startCol));
			m_PresenterFactory.ShowCompletionPopupForSession(m_Session, presenter);
			m_Shown = true;
			// Setting ActiveSession subscribes to the session's close event, so the property
			// clears when the popup closes.
			m_Owner.ActiveSession = m_Session;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Called from Init's finally block. A session whose popup never opened, for example
		/// because base Init threw, is disposed here.
		/// </summary>
		internal void DisposeIfNotShown()
		{
			if (!m_Shown)
				((IEventSource)m_Session)?.Dispose();
		}
	}

	/// <summary>
	/// Provides caret access and text edits for one view. Reads and multi-line edits go through the
	/// view's buffer.
	/// </summary>
	private class TextViewSource : EditableSource, ITextBuffer
	{
		readonly IVsTextLines m_Lines;
		readonly IVsTextView m_View;

		public TextViewSource(IVsTextView textView)
		{
			m_View = textView ?? throw new ArgumentNullException("textView");
			// The buffer is fetched once, and a failure throws. Later reads and multi-line edits
			// use the buffer the view had at construction.
			ErrorHandler.ThrowOnFailure(m_View.GetBuffer(out m_Lines));
		}

		public SourceCoordinates CaretCoordinates
		{
			get
			{
				int line, col;
				m_View.GetCaretPos(out line, out col);
				return new SourceCoordinates(line, col);
			}
			set
			{
				ErrorHandler.ThrowOnFailure(m_View.SetCaretPos(value.Line, value.CharOffset));
			}
		}

		public string GetText(SourceRange range, bool flag = true)
		{
			return VsTextLinesExtensions.GetText(m_Lines, range, flag);
		}

		public void ReplaceText(SourceRange range, string text)
		{
			// Edits within one line go through the view's ReplaceTextOnLine, where null text
			// deletes the range. For example, a range from (4,2) to (4,7) replaces 5 characters.
			// Ranges that span lines go to the buffer.
			if (range.InclusiveStart.Line == range.ExclusiveEnd.Line)
			{
				ErrorHandler.ThrowOnFailure(m_View.ReplaceTextOnLine(range.InclusiveStart.Line, range.InclusiveStart.CharOffset,
					range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset, text ?? "", text?.Length ?? 0));
				return;
			}

			VsTextLinesExtensions.ReplaceText(m_Lines, range.InclusiveStart, range.ExclusiveEnd, text);
		}
	}

	/// <summary>
	/// Bridges the CompletionSession commit callback to OnCommit. It commits with character 0 and
	/// selected set to 1, then writes any returned text over the given range in the session's
	/// source.
	/// </summary>
	private sealed class CommitHandler
	{
		public SuggestionCompletionSet Owner;
		public SuggestionCompletionSet.CommandFilterSession Session;

		internal bool TryCommitSuggestion(string text, int index, SourceRange range)
		{
			string commit;
			if (Owner.OnCommit(text, index, 1, 0, out commit) == VSConstants.S_OK)
			{
				if (!string.IsNullOrEmpty(commit))
					Session.Source.ReplaceText(range, commit);
				return true;
			}

			return false;
		}
	}
}
