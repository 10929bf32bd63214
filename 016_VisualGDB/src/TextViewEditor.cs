/*
 * Adapts a single text view, and through TextBufferEditor its buffer, to the editor interfaces:
 * caret and selection access, replacements within one line, compound undo actions, and caret and
 * state notifications. OnCaretMoved raises CaretMoved only when the caret really moved, and also
 * discards a pending InsertOnTab snippet action. RaiseStateChanged records inactivity, and
 * SourceState reports the view as inactive, current or another document. ChangeCompoundDepth
 * counts nested reformatting, and GetUndoContext returns a shared context only while that count is
 * nonzero.
 */
using System;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

class TextViewEditor : TextBufferEditor, ISourceFileEditorWithSnippets, EditorSession, EditorView, IUndoContextProvider, ParseHandler, IOpenedSourceFileEditor
{
    public readonly IVsTextView textView;
    /// <summary>
    /// Set by RaiseStateChanged; takes priority over the current-document check in SourceState.
    /// </summary>
    bool _inactive;
    int _reformattingActionDepth;
    UndoContext _undoContext;

    public event Action<SourceCoordinates> CaretMoved;
    public event EventHandler<CaretEventArgs> StateChanged;
    public event EventHandler<BufferEventArgs> BufferChanged;

    /// <summary>
    /// Starts at (-1,-1) so that the first real caret position counts as a move.
    /// </summary>
    SourceCoordinates _recentCoordinates = new SourceCoordinates(-1, -1);

    public TextViewEditor(VisualGdbLanguageService dispatcher, IVsTextLines buffer, IVsTextView textView, CodeSource packageSource)
: base(dispatcher, buffer, packageSource)
    {
        this.textView = textView;
    }

    public TextViewEditor(SnippetViewFilter src)
: this(src.service.Language, src.service.GetTextLines(), src.TextView, src.service)
    {
        // Expansion requests from the filter are forwarded to BufferChanged subscribers.
        src.ExpansionRequested += OnExpansionRequested;
    }

    /// <summary>
    /// The buffer's change count (CodeSource.ChangeCount, the parse requests' timestamp).
    /// </summary>
    public int Version => view?.ChangeCount ?? 0;

    public SourceCoordinates Coordinates
    {
        get
        {
            if (textView == null)
                return SourceCoordinates.Invalid;
            // The HRESULT is ignored here; only a missing view yields Invalid.
            textView.GetCaretPos(out var line, out var pos);
            return new SourceCoordinates(line, pos);
        }
        set
        {
            // With no view, ThrowOnFailure(0) does nothing, yet CaretMoved is still raised with
            // the requested value.
            ErrorHandler.ThrowOnFailure(textView?.SetCaretPos(value.Line, value.CharOffset) ?? 0);
            CaretMoved?.Invoke(value);
        }
    }

    public SourceRange Selection
    {
        get
        {
            if (textView == null)
                return SourceRange.Invalid;
            var ss = new TextSpan[1];
            ErrorHandler.ThrowOnFailure(textView.GetSelectionSpan(ss));

            return new SourceRange(new SourceCoordinates(ss[0].iStartLine, ss[0].iStartIndex), new SourceCoordinates(ss[0].iEndLine, ss[0].iEndIndex));
        }

        set
        {
            if (textView != null)
                CodeSource.SelectRange(textView, value);
        }
    }

    public void InsertCodeSnippet(string snippet, SourceRange range)
    {
        view?.SetOperation(snippet, range);
    }

    public override void ReplaceTextInRange(SourceRange range, string replaceWith)
    {
        // A single-line range goes through the view as a length: a range from (4,2) to (4,7)
        // replaces 5 characters. A null replacement deletes them, and multi-line ranges or a
        // missing view fall back to the buffer edit.
        if (range.InclusiveStart.Line == range.ExclusiveEnd.Line && textView != null)
            ErrorHandler.ThrowOnFailure(
                textView.ReplaceTextOnLine(
                    range.InclusiveStart.Line, 
                    range.InclusiveStart.CharOffset,
                    range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset, 
                    replaceWith ?? "",
                    replaceWith?.Length ?? 0));
        else
            base.ReplaceTextInRange(range, replaceWith);
    }

    public void OnCaretMoved()
    {
        try
        {
            // With no subscribers the last position is forgotten, so the next subscriber's first
            // caret move is always reported.
            if (CaretMoved == null)
            {
                _recentCoordinates = SourceCoordinates.Invalid;
                return;
            }

            SourceCoordinates newCoords = default(SourceCoordinates);
            // The out arguments fill the struct fields directly; if the call fails, the stored
            // position stays unchanged.
            if (textView == null || !ErrorHandler.Succeeded(textView.GetCaretPos(out newCoords.Line, out newCoords.CharOffset)))
                return;
            if (newCoords != _recentCoordinates)
            {
                _recentCoordinates = newCoords;
                CaretMoved?.Invoke(newCoords);
                // Moving the caret cancels a snippet action that was waiting for Tab.
                if (view?.tipData?.kind == SnippetViewFilter.PendingAction.InsertOnTab)
                    view.tipData = null;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not propagated to the caret-move caller.
            view?.Language?.Configuration2?.DebugLogger?.LogException(ex, "while trying to process caret move");
        }
    }

    internal void RaiseStateChanged(StateFlag flag)
    {
        _inactive = flag == StateFlag.Inactive;
        StateChanged?.Invoke(this, new CaretEventArgs(flag));
    }

    public SourceStateKind SourceState
    {
        get
        {
            if (_inactive)
                return SourceStateKind.Inactive;
            // The view counts as current when the tracker's current document shares its buffer.
            if (services.DocumentTracker.CurrentDocument.TextLines == textLines)
                return SourceStateKind.Current;
            return SourceStateKind.Other;
        }
    }

    public IDisposable BeginCompoundAction(string title = null)
    {
        var ca = textLines as IVsCompoundAction;
        // Returns null when the buffer has no compound-action support; the title defaults to
        // "Reformat code".
        if (ca != null)
            return new CompoundActionScope(ca, title ?? "Reformat code");
        return null;
    }

    public void ChangeCompoundDepth(bool enter)
    {
        if (enter)
            _reformattingActionDepth++;
        else
            _reformattingActionDepth--;
    }

    public SourceChange GetUndoContext()
    {
        if (_reformattingActionDepth == 0)
            return null;
        // Created on first use while reformatting and then reused for every later call, even after
        // the depth has returned to zero and risen again.
        return _undoContext ?? (_undoContext = new UndoContext());
    }

    public SourceCoordinates GetCaret()
    {
        return Coordinates;
    }

    private void OnExpansionRequested(object sender, BufferEventArgs e)
    {
        BufferChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Opens the compound action in the constructor and closes it on Dispose.
    /// </summary>
    class CompoundActionScope : IDisposable
    {
        readonly IVsCompoundAction _action;

        public CompoundActionScope(IVsCompoundAction action, string title)
        {
            _action = action;
            _action.OpenCompoundAction(title);
        }

        public void Dispose()
        {
            _action.CloseCompoundAction();
        }
    }

    class UndoContext : SourceChange
    {
    }
}
