/*
 * Extends the package CompletionSet so that committing a suggestion goes through the completion
 * result's committer. When the host's presenter factory is enabled and the view has no source
 * session, suggestions appear in a custom popup instead of the standard list. Init picks the mode:
 * in custom mode it builds a PresenterSession and a SuggestionSession, and if starting the session
 * returns true it finishes at once. Otherwise it hands base.Init a ViewProxy, whose
 * UpdateCompletionStatus opens the popup. OnCommit is shared by the default list, the
 * PresenterSession key handler and CommitHandler, and a counter blocks re-entry while a committer
 * runs.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Windows.Forms;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Wraps the package completion set so suggestions can be committed through the result's ICompletionInserter
/// and optionally shown in a custom popup instead of the default window.
/// </summary>
class CompletionSetAdapter : CompletionSet
{
    /// <summary>
    /// Session currently shown in the custom popup. ViewProxy assigns it when the popup opens, and
    /// it is cleared when that session reports invalidation.
    /// </summary>
    SuggestionSession _Session;
    readonly CodeSource _Opener;
    SessionFactoryBase _SessionFactory;
    SuggestionDeclarations _Declarations;
    Microsoft.VisualStudio.TextManager.Interop.IVsTextView _View;
    bool _HasSourceSession;
    bool _UseCustomPresenter;
    /// <summary>
    /// Changed with Interlocked. It is nonzero while a committer runs, and nested OnCommit calls
    /// then return S_OK without committing again.
    /// </summary>
    int _UpdatingOnCommit;
    bool _Committed;

    public SuggestionSession Session
    {
        get => _Session;
        // Moves the invalidation handler from the old session to the new one. A fresh delegate
        // still removes the earlier one because delegates with the same target and method compare
        // equal.
        private set
        {
            if (_Session != null)
                ((ISessionEvents)_Session).RemoveInvalidatedHandler(new EventHandler(OnSessionInvalided));
            _Session = value;
            if (_Session != null)
                ((ISessionEvents)_Session).AddInvalidatedHandler(new EventHandler(OnSessionInvalided));
        }
    }
    /// <summary>
    /// Ignores invalidation from a session that has already been replaced, so it cannot clear the
    /// current one.
    /// </summary>
    private void OnSessionInvalided(object sender, EventArgs e)
    {
        if (sender == _Session)
            Session = null;
    }

    public CompletionSetAdapter(ImageList imgs, CodeSource opener)
        : base(imgs, opener)
    {
        _Opener = opener;
        // ViewProxy uses this factory later to compute popup placement.
        _SessionFactory = CompletionSessionProvider.Create(opener);
    }

    public override void Init(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView, Declarations pDecls, bool fDisplayed)
    {
        var handler = new CommitHandler();
        handler.owner = this;
        // Init requires SuggestionDeclarations here, because _Declarations is dereferenced on the
        // next line.
        var decls = pDecls as SuggestionDeclarations;
        _Declarations = decls;
        // Passing the view lets CreateCollection repair a bracket mismatch at the caret and move
        // the anchor before the searcher is built.
        var collection = _Declarations.CreateCollection(pView);
        _View = pView;
        _HasSourceSession = _Opener.Language.GetSourceSession(pView) != null;
        var host = _Opener.Language.Configuration2 as EditorHost;
        var presenterFactory = host?.CustomSuggestionPresenterFactory;
        Declarations = _Declarations;
        // A missing host or factory counts as disabled. A source session on the view always
        // selects the standard list.
        _UseCustomPresenter = !_HasSourceSession && (presenterFactory?.IsEnabled == true);

        if (_UseCustomPresenter)
        {
            // The PresenterSession joins the view's command chain as soon as it is built. It is
            // anchored at the declarations' caret position, or at default coordinates when the
            // declarations are absent.
            handler.session = new PresenterSession(pView, this, decls?.Anchor ?? default(SourceCoordinates), collection.Logger);
            var sess = new SuggestionSession(collection, handler.session);

            host?.BindSessionParametersToPersistentSettings(sess);

            // When Start returns true, the commit is finalized and the session disposed right
            // here, and base.Init is skipped, so no list is shown.
            if (sess.Start(handler.session.editor, handler.session.StartCoordinates, fDisplayed, handler.CommitSuggestion))
            {
                OnCommitComplete();
                ((ISessionEvents)sess).Dispose();
                return;
            }

            // Otherwise base.Init works against the proxy, which intercepts UpdateCompletionStatus
            // to show the custom popup.
            _View = new ViewProxy(pView, this, sess, presenterFactory);
        }

        Committed = false;
        try
        {
            // Exceptions from base initialization are logged, not thrown. The finally block
            // disposes the session if the proxy never displayed it, so an aborted start leaves no
            // live session behind.
            base.Init(_View, pDecls, fDisplayed);
        }
        catch (Exception ex)
        {
            collection?.Logger?.LogException(ex, "while trying to initialize completion set");
        }
        finally
        {
            (_View as ViewProxy)?.DisposeIfNotCompleted();
        }
    }

    public override void Dismiss()
    {
        base.Dismiss();
    }

    /// <summary>
    /// Reset to false at each Init and set to true only when a committer accepts a commit.
    /// </summary>
    public bool Committed
    {
        get => _Committed;
        private set => _Committed = value;
    }

    /// <summary>
    /// Unwraps a ViewProxy so committers receive the real editor view.
    /// </summary>
    private static IVsTextView ToOriginalView(IVsTextView view)
    {
        if (view is ViewProxy adapter)
            return adapter.innerView;
        return view;
    }

    public override int OnCommit(string szUserData, int iCurrentIndex, int iCompletionCursorOffset, ushort cCommitChar, out string pszCompletionText)
    {
        // Re-entry while a committer runs reports success with no text, so the outer commit alone
        // decides the result.
        if (_UpdatingOnCommit != 0)
        {
            pszCompletionText = null;
            return VSConstants.S_OK;
        }
        try
        {
            // The committer runs only for characters the declarations accept as commit characters,
            // or for character 0, which CommitHandler passes for explicit commits.
            if (_Declarations.IsCommitChar(szUserData, iCompletionCursorOffset, (char)cCommitChar) ||
                cCommitChar == 0)
            {
                var committer = _Declarations.dataSource.Committer;
                if (committer != null)
                {
                    System.Threading.Interlocked.Increment(ref _UpdatingOnCommit);
                    try
                    {
                        var collection = _Declarations?.Collection;
                        if (collection == null)
                            throw new Exception("Missing suggestion collection");

                        var coll = collection;
                        // The input editor gets the unwrapped view plus a buffer adapter over
                        // _View. iCompletionCursorOffset is reduced to "an item is selected",
                        // matching the 0 or 1 that PresenterSession passes.
                        var session = new CharacterInputEditor(_Opener, ToOriginalView(_View), coll, new TextBufferAdapter(_View),
                            _Declarations?.Anchor ?? default(SourceCoordinates), szUserData, iCurrentIndex, iCompletionCursorOffset != 0, (char)cCommitChar);

                        bool committed = committer.HandleKey(session);
                        // When the committer declines, this text is overwritten by the base call
                        // at the end.
                        pszCompletionText = session.TextToInsert;
                        if (committed)
                        {
                            Committed = true;
                            // In custom mode no text is passed back, so the callers in
                            // PresenterSession and CommitHandler insert nothing themselves.
                            if (_UseCustomPresenter)
                                pszCompletionText = null;
                            // Returning here, inside the callback, is what cancels the default
                            // action.
                            return VSConstants.S_OK;        //We need to cancel the default action in the same callback. If we do this after the method returns, we won't receive any calls to the filter.
                        }
                    }
                    finally
                    {
                        System.Threading.Interlocked.Decrement(ref _UpdatingOnCommit);
                    }
                }
            }
        }
        catch(Exception ex)
        {
            // Any failure is logged and falls through to the base commit, so commit behavior
            // reverts to the package default.
            _Declarations?.dataSource.Logger?.LogException(ex, "while trying to commit selected suggestion");
        }

        return base.OnCommit(szUserData, iCurrentIndex, iCompletionCursorOffset, cCommitChar, out pszCompletionText);
    }

    /// <summary>
    /// With a source session, the extent is the word before the caret. S_FALSE means there is no
    /// word, and the extent collapses to the caret: a caret at column 7 gives start and end both 7.
    /// </summary>
    public override int GetInitialExtent(out int piLine, out int piStartIndex, out int piEndIndex)
    {
        if (_HasSourceSession)
        {
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_View.GetCaretPos(out piLine, out var col));
            var ext = new TextSpan[1];
            int hr = _View.GetWordExtent(piLine, col, (uint)WORDEXTFLAGS.WORDEXT_PREVIOUS, ext);
            if (hr == VSConstants.S_FALSE)
            {
                piStartIndex = piEndIndex = col;
                return hr;
            }

            piStartIndex = ext[0].iStartIndex;
            piEndIndex = ext[0].iEndIndex;
            return hr;
        }
        return base.GetInitialExtent(out piLine, out piStartIndex, out piEndIndex);
    }

    /// <summary>
    /// Key handler for the custom popup. It sits in the view's command chain, forwards every
    /// command unchanged, turns typed characters into OnCommit calls, and reads the text typed
    /// since the start coordinates.
    /// </summary>
    private class PresenterSession : IKeyHandler, IDisposable, IOleCommandTarget
    {
        IOleCommandTarget _NextTarget;
        readonly IVsTextView _View;
        public readonly ILogger parameters;
        readonly CompletionSetAdapter _Owner;
        readonly SourceCoordinates _Start;
        public readonly EditorView editor;
        /// <summary>
        /// Stored as an int so Dispose can use Interlocked.Exchange to run its body once.
        /// </summary>
        int _Disposed;
        bool _Committed;

        public SourceCoordinates StartCoordinates
        {
            get => _Start;
        }

        public PresenterSession(IVsTextView view, CompletionSetAdapter owner, SourceCoordinates start, ILogger logger)
        {
            _Owner = owner;
            _View = view;
            parameters = logger;
            _Start = start;
            view.AddCommandFilter(this, out _NextTarget);
            editor = new TextBufferAdapter(view);
        }

        public bool IsDisposed
        {
            get => _Disposed != 0;
        }

        public void Dispose()
        {
            // Only the first call unhooks the filter, finalizes a commit if one happened, and
            // dismisses the owner.
            if (System.Threading.Interlocked.Exchange(ref _Disposed, 1) == 0)
            {
                _View.RemoveCommandFilter(this);
                _NextTarget = null;
                if (_Committed)
                    _Owner.OnCommitComplete();
                _Owner.Dismiss();
            }
        }

        int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            return _NextTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return _NextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        public CharacterInterceptResult ProcessTypedChar(string text, char ch, int index, bool suppressSelection, out bool committed)
        {
            CharacterInterceptResult result = default(CharacterInterceptResult);
            // Backspace never commits; it returns the default result.
            if (ch != '\b')
            {
                // Index -1 or suppressed selection means no item is selected, so offset 0 is
                // passed; otherwise 1.
                int selected = (index == -1 || suppressSelection) ? 0 : 1;
                int hr = _Owner.OnCommit(text, index, selected, ch, out string completion);
                bool isCommitKey = CharacterInterceptResult.IsCommitKey(ch);
                // Either a successful commit or a commit key dismisses the list. Only S_OK marks
                // the session committed, so a commit key that OnCommit rejected closes the list
                // without committing.
                if (hr == VSConstants.S_OK || isCommitKey)
                {
                    if (hr == VSConstants.S_OK)
                        _Committed = true;
                    _Owner.Dismiss();
                    if (!string.IsNullOrEmpty(completion))
                        TextEditHelper.InsertText(editor, completion, false, false);
                    result = CharacterInterceptResult.Accept(ch, !suppressSelection);
                }
            }
            // This is the cumulative state: once any character has committed, every later call
            // also reports committed.
            committed = _Committed;
            return result;
        }

        public TextResult GetCurrentTextRange()
        {
            SourceRange range = default(SourceRange);
            bool flag = default(bool);
            // Gets the text between the start coordinates and the caret, and fills range through
            // the ref argument.
            string text = TextEditHelper.GetTypedText(editor, StartCoordinates, ref range, ref flag, parameters);
            bool allIdentifierChars = true;
            // The text counts as an identifier only when every character passes
            // Lexer2.IsIdentifierChar. An empty string counts as one.
            for (int i = 0; i < text.Length; i++)
            {
                if (!Lexer2.IsIdentifierChar(text[i]))
                    allIdentifierChars = false;
            }
            return new TextResult(text, range, allIdentifierChars);
        }
    }

    /// <summary>
    /// IVsTextView that forwards every member to the wrapped view except UpdateCompletionStatus,
    /// which replaces the standard completion window with the custom popup.
    /// </summary>
    class ViewProxy : IVsTextView
    {
        public readonly IVsTextView innerView;
        readonly SuggestionSession _Session;
        readonly CustomPresenterFactory _presenterFactory;
        readonly CompletionSetAdapter _Owner;
        /// <summary>
        /// Set once the popup is shown or the list dismissed. DisposeIfNotCompleted uses it to
        /// dispose a session that never got that far.
        /// </summary>
        bool _Shown;

        public ViewProxy(IVsTextView view, CompletionSetAdapter owner, SuggestionSession session, CustomPresenterFactory presenterFactory)
        {
            _Owner = owner;
            innerView = view;
            _Session = session;
            _presenterFactory = presenterFactory;
        }

        public int AddCommandFilter(IOleCommandTarget pNewTarget, out IOleCommandTarget ppNextTarget)
        {
            return innerView.AddCommandFilter(pNewTarget, out ppNextTarget);
        }

        public int CenterColumns(int line, int col, int columnCount)
        {
            return innerView.CenterColumns(line, col, columnCount);
        }

        public int CenterLines(int topLine, int lineCount)
        {
            return innerView.CenterLines(topLine, lineCount);
        }

        public int ClearSelection(int fMoveToAnchor)
        {
            return innerView.ClearSelection(fMoveToAnchor);
        }

        public int CloseView()
        {
            return innerView.CloseView();
        }

        public int EnsureSpanVisible(TextSpan span)
        {
            return innerView.EnsureSpanVisible(span);
        }

        public int GetBuffer(out IVsTextLines ppBuffer)
        {
            return innerView.GetBuffer(out ppBuffer);
        }

        public int GetCaretPos(out int piLine, out int piColumn)
        {
            return innerView.GetCaretPos(out piLine, out piColumn);
        }

        public int GetLineAndColumn(int iPos, out int piLine, out int piIndex)
        {
            return innerView.GetLineAndColumn(iPos, out piLine, out piIndex);
        }

        public int GetLineHeight(out int piLineHeight)
        {
            return innerView.GetLineHeight(out piLineHeight);
        }

        public int GetNearestPosition(int iLine, int iCol, out int piPos, out int piVirtualSpaces)
        {
            return innerView.GetNearestPosition(iLine, iCol, out piPos, out piVirtualSpaces);
        }

        public int GetPointOfLineColumn(int iLine, int iCol, POINT[] ppt)
        {
            return innerView.GetPointOfLineColumn(iLine, iCol, ppt);
        }

        public int GetScrollInfo(int iBar, out int piMinUnit, out int piMaxUnits, out int piVisibleUnits, out int piFirstVisibleUnit)
        {
            return innerView.GetScrollInfo(iBar, out piMinUnit, out piMaxUnits, out piVisibleUnits, out piFirstVisibleUnit);
        }

        public int GetSelectedText(out string pbstrText)
        {
            return innerView.GetSelectedText(out pbstrText);
        }

        public int GetSelection(out int piAnchorLine, out int piAnchorIndex, out int piEndLine, out int piEndIndex)
        {
            return innerView.GetSelection(out piAnchorLine, out piAnchorIndex, out piEndLine, out piEndIndex);
        }

        public int GetSelectionDataObject(out Microsoft.VisualStudio.OLE.Interop.IDataObject ppIDataObject)
        {
            return innerView.GetSelectionDataObject(out ppIDataObject);
        }

        public int GetSelectionSpan(TextSpan[] pSpan)
        {
            return innerView.GetSelectionSpan(pSpan);
        }

        public int GetTextStream(int iTopLine, int iTopCol, int iBottomLine, int iBottomCol, out string pbstrText)
        {
            return innerView.GetTextStream(iTopLine, iTopCol, iBottomLine, iBottomCol, out pbstrText);
        }

        public IntPtr GetWindowHandle()
        {
            return innerView.GetWindowHandle();
        }

        public int GetWordExtent(int iLine, int iCol, uint dwFlags, TextSpan[] pSpan)
        {
            return innerView.GetWordExtent(iLine, iCol, dwFlags, pSpan);
        }

        public int HighlightMatchingBrace(uint dwFlags, uint cSpans, TextSpan[] rgBaseSpans)
        {
            return innerView.HighlightMatchingBrace(dwFlags, cSpans, rgBaseSpans);
        }

        public int Initialize(IVsTextLines pBuffer, IntPtr hwndParent, uint InitFlags, INITVIEW[] pInitView)
        {
            return innerView.Initialize(pBuffer, hwndParent, InitFlags, pInitView);
        }

        public int PositionCaretForEditing(int iLine, int cIndentLevels)
        {
            return innerView.PositionCaretForEditing(iLine, cIndentLevels);
        }

        public int RemoveCommandFilter(IOleCommandTarget pCmdTarget)
        {
            return innerView.RemoveCommandFilter(pCmdTarget);
        }

        public int ReplaceTextOnLine(int iLine, int iCol, int iCount, string pszNewText, int iNewLen)
        {
            return innerView.ReplaceTextOnLine(iLine, iCol, iCount, pszNewText, iNewLen);
        }

        public int RestrictViewRange(int iMinLine, int iMaxLine, IVsViewRangeClient pClient)
        {
            return innerView.RestrictViewRange(iMinLine, iMaxLine, pClient);
        }

        public int SendExplicitFocus()
        {
            return innerView.SendExplicitFocus();
        }

        public int SetBuffer(IVsTextLines pBuffer)
        {
            return innerView.SetBuffer(pBuffer);
        }

        public int SetCaretPos(int iLine, int iColumn)
        {
            return innerView.SetCaretPos(iLine, iColumn);
        }

        public int SetScrollPosition(int iBar, int iFirstVisibleUnit)
        {
            return innerView.SetScrollPosition(iBar, iFirstVisibleUnit);
        }

        public int SetSelection(int iAnchorLine, int iAnchorIndex, int iEndLine, int iEndIndex)
        {
            return innerView.SetSelection(iAnchorLine, iAnchorIndex, iEndLine, iEndIndex);
        }

        public int SetSelectionMode(TextSelMode iSelMode)
        {
            return innerView.SetSelectionMode(iSelMode);
        }

        public int SetTopLine(int iBaseLine)
        {
            return innerView.SetTopLine(iBaseLine);
        }

        public int UpdateTipWindow(IVsTipWindow pTipWindow, uint dwFlags)
        {
            return innerView.UpdateTipWindow(pTipWindow, dwFlags);
        }

        public int UpdateViewFrameCaption()
        {
            return innerView.UpdateViewFrameCaption();
        }

        public TextSelMode GetSelectionMode()
        {
            return innerView.GetSelectionMode();
        }

        public int UpdateCompletionStatus(IVsCompletionSet set, uint cw)
        {
            // A null completion set means the list is being dismissed, so the custom popup closes.
            if (set == null)
            {
                _Shown = true;
                ((ISessionEvents)_Session).Dispose();
                return 0;
            }

            ((ISessionEvents)_Session).GetLogger().Log("Showing custom completion form", Constants.Info);
            // The popup is anchored at the start of the initial extent, which this class computes.
            _Owner.GetInitialExtent(out int line, out int startCol, out var endCol);
            var pt = new POINT[1];
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(innerView.GetPointOfLineColumn(line, startCol, pt));
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(innerView.GetLineHeight(out var height));

            // A null session factory yields null placement, and that null is passed on to the
            // presenter.
            var placement = _Owner._SessionFactory?.GetPopupSession(innerView, new SourceCoordinates(line, startCol));
            _presenterFactory.ShowCompletionPopupForSession(_Session, placement);
            _Shown = true;
            // Assigning the owner's Session hooks its invalidation handler, so the owner clears
            // the property when this session ends.
            _Owner.Session = _Session;
            return 0;
        }

        internal void DisposeIfNotCompleted()
        {
            // Runs from Init's finally block. Without it, a session whose list never appeared
            // would stay alive.
            if (!_Shown)
                ((ISessionEvents)_Session)?.Dispose();
        }
    }

    /// <summary>
    /// EditorView over an IVsTextView. The caret goes through the view, while text is read through
    /// the buffer fetched once at construction.
    /// </summary>
    class TextBufferAdapter : EditorView
    {
        readonly IVsTextLines _Lines;
        readonly IVsTextView _View;
        public TextBufferAdapter(IVsTextView textView)
        {
            // A null view is rejected immediately, so the buffer lookup below always has a view.
            _View = textView ?? throw new ArgumentNullException(nameof(textView));
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_View.GetBuffer(out _Lines));
        }

        public SourceCoordinates Coordinates
        {
            get
            {
                _View.GetCaretPos(out var l, out var c);
                return new SourceCoordinates(l, c);
            }
            set
            {
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_View.SetCaretPos(value.Line, value.CharOffset));
            }
        }

        public string TextInRange(SourceRange location, bool weakStart)
        {
            return VsTextExtensions.GetText(_Lines, location, weakStart);
        }

        public void ReplaceTextInRange(SourceRange location, string text)
        {
            // Single-line ranges use ReplaceTextOnLine with length end minus start: columns 4 to 9
            // replace 5 characters, and null text becomes an empty insert, so the range is
            // deleted. Multi-line ranges go through VsTextExtensions.ReplaceText.
            if (location.InclusiveStart.Line == location.ExclusiveEnd.Line)
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_View.ReplaceTextOnLine(location.InclusiveStart.Line, location.InclusiveStart.CharOffset, location.ExclusiveEnd.CharOffset - location.InclusiveStart.CharOffset, text ?? "", text?.Length ?? 0));
            else
                VsTextExtensions.ReplaceText(_Lines, location.InclusiveStart, location.ExclusiveEnd, text);
        }
    }

    /// <summary>
    /// Callback given to SuggestionSession.Start for explicit commits. It passes character 0 with
    /// offset 1, and the returned text replaces the supplied range instead of being inserted at the
    /// caret.
    /// </summary>
    private sealed class CommitHandler
    {
        public CompletionSetAdapter owner;
        public PresenterSession session;

        internal bool CommitSuggestion(string text, int index, SourceRange range)
        {
            // Character 0 always passes the commit-character test in OnCommit. Failure to commit
            // returns false, and the range is left untouched.
            if (owner.OnCommit(text, index, 1, (ushort)0, out string completion) == VSConstants.S_OK)
            {
                if (!string.IsNullOrEmpty(completion))
                    session.editor.ReplaceTextInRange(range, completion);
                return true;
            }
            return false;
        }
    }
}
