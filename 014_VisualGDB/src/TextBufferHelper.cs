/*
 * Ties a Visual Studio text buffer to the C++ language-service objects built on top of it.
 * SourceFile owns the lazily built colorizer, the CppSource editor and the per-file extension
 * created by its ParseCanceller owner. It reports its own end through the supplied callback once
 * both the colorizer and the editor have closed, and it reparses or rebuilds the extension when
 * the tracked document is saved, renamed or explicitly updated. Reparses asked for while the file
 * is inactive wait until SetActive(true). TextViewEditor wraps one text view over a buffer and
 * exposes caret, selection, single-line replacement, compound undo and caret-move notifications.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CppProjectEngine.Interfaces;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor;

/// <summary>
/// Per-buffer state shared by the colorizer and the editor, and passed to them, the scanner and the
/// tracked document as their host or options object.
/// </summary>
internal class SourceFile : IDisposable, DocumentBackendHost
{
    public delegate void SourceFileCreatedHandler(SourceFile file);

    /// <summary>
    /// Resetting and Reset bracket the extension rebuild inside Update, so subscribers see the old
    /// extension torn down before Reset fires with the new one in place.
    /// </summary>
    public event EventHandler Resetting;
    public event EventHandler Reset;

    public readonly IVsTextLines textLines;
    public readonly TextViewTracker viewTracker;
    readonly CppLanguageService2 _ProjectModel;
    /// <summary>
    /// May be null when the document tracker has no entry for these lines; save and rename events
    /// are then never received.
    /// </summary>
    readonly yf.TrackedDocument _Source;
    readonly ParseCanceller _Owner;
    LanguageColorizer _TokenTextBuffer;
    CppSource _TokenEditor;
    CppEditorHandler _SourceFileExtension;
    /// <summary>
    /// Invoked with this object once both the colorizer and the editor have closed.
    /// </summary>
    readonly SourceFileCreatedHandler _Disposed;
    public RegionData[] bufferListeners;

    public CppSource Editor => _TokenEditor;

    public SourceFile(IVsTextLines lines, CppLanguageService2 model, ParseCanceller owner, SourceFileCreatedHandler disposed)
    {
        this.textLines = lines;
        this.viewTracker = new TextViewTracker(lines, model);
        this._ProjectModel = model;
        _Source = model.DocumentTracker.FindByLines(textLines);
        _Owner = owner;
        _Disposed = disposed;
        // An invalid path is only logged; construction continues, and later path handling is left
        // to the consumers.
        Path = new DocumentPath(model.GetFullPath(lines), null);
        if (!Path.IsValid)
            owner.DebugLogger.WriteLine("Created a source file object without a valid path. Possibly using unsupported WSL paths.", LogCategory.Normal);

        if (_Source == null)
            owner.DebugLogger.WriteLine(string.Format("Created a source file object for {0} without a valid editor.", Path), LogCategory.Verbose);
        // The owner may return no extension; every later use of the field null-checks it.
        _SourceFileExtension = owner.CreateSourceFileExtension(this);
        if (_SourceFileExtension != null)
            _SourceFileExtension.ActiveFileEditor = new FileEncodingManager(lines);

        if (_Source != null)
        {
            _Source.PathChanged += _Source_PathChanged;
            _Source.Saved += _Source_Saved;
            // The tracked document reads its options from this object until Dispose sets Options
            // back to null.
            _Source.Options = this;
        }
    }

    private SourceParseFlags _ParseFlags;
    public SourceParseFlags ParseFlags { get => _ParseFlags; set => _ParseFlags = value; }

    private void _Source_Saved(DocumentKey document, EventArgs args)
    {
        // Saves trigger a reparse only when ReparseOnSave is set, and Update(None) is itself
        // deferred while the file is inactive.
        if ((ParseFlags & SourceParseFlags.ReparseOnSave) != 0)
            Update(BackendRecreateMode.None);
    }

    private void _Source_PathChanged(DocumentKey document, PathChangedArgs args)
    {
        // A rename changes the path the extension was built for, so Recreate discards and rebuilds
        // it instead of only reparsing.
        Path = args.NewPath;
        Update(BackendRecreateMode.Recreate);
    }

    public void ResetExtension()
    {
        if (_SourceFileExtension != null)
            _SourceFileExtension.ActiveFileEditor = null;
        ActionDisposable.DisposeSafe(ref _SourceFileExtension);
    }

    /// <summary>
    /// Returns the cached colorizer if there is one, otherwise builds a LineScanner with the
    /// owner's tokenizer and a new colorizer whose close callback clears the cache; calls share one
    /// instance until it closes.
    /// </summary>
    public LanguageColorizer GetParser()
    {
        var colorizer = _TokenTextBuffer;
        if (colorizer != null)
            return colorizer;

        var scanner = new LineScanner(textLines, _Owner.GetTokenizer(), this, _ProjectModel);
        colorizer = new LanguageColorizer(_ProjectModel, textLines, scanner, new LanguageColorizer.CloseHandler(OnColorizerClosed), this, false);
        _TokenTextBuffer = colorizer;
        return colorizer;
    }

    public CppSource CreateEditor()
    {
        // CppSource is built on the colorizer, so one is created first if none is cached.
        if (_TokenTextBuffer == null)
            GetParser();

        var commenter = _Owner.Commenter;
        var editor = new CppSource(_ProjectModel, textLines, _TokenTextBuffer, new CommentInfo
        {
            BlockEnd = commenter.BlockEnd,
            BlockStart = commenter.BlockStart,
            LineStart = commenter.LineStart,
            UseLineComments = commenter.UseLineComments
        }, this);
        // Each call makes a new CppSource and replaces the stored one.
        _TokenEditor = editor;
        editor.Changed += OnEditorChanged;
        return editor;
    }

    /// <summary>
    /// Whichever of the editor and the colorizer closes last triggers _Disposed. For example, if
    /// the colorizer closes first, nothing fires there because the editor is still set; the
    /// editor's Changed event then clears it and fires the callback.
    /// </summary>
    private void OnEditorChanged(object sender, EventArgs e)
    {
        _TokenEditor = null;
        if (_TokenTextBuffer == null && _Disposed != null)
            _Disposed(this);
    }

    private void OnColorizerClosed(LanguageColorizer colorizer)
    {
        _TokenTextBuffer = null;
        if (_TokenEditor == null && _Disposed != null)
            _Disposed(this);
    }

    public void Dispose()
    {
        // Undoes the constructor's hookups so the tracked document stops calling into this object.
        if (_Source != null)
        {
            _Source.Options = null;
            _Source.PathChanged -= _Source_PathChanged;
            _Source.Saved -= _Source_Saved;
        }
        ActionDisposable.DisposeSafe(ref _TokenTextBuffer);
        ActionDisposable.DisposeSafe(ref _SourceFileExtension);
    }

    public CppEditorHandler Extension => _SourceFileExtension;
    public ZalmeZa.Documents.DocumentPath Path { get; private set; }

    /// <summary>
    /// Reads the text from the start of the caret line up to the caret, asks the extension to
    /// interpret it, then shows either a completion list or a method tip; kind is ORed in so a
    /// caller can force a kind, and completion wins when both flags are set.
    /// </summary>
    public void ShowIntelliSense(CommandFilter.FilterState viewFrame, CommandType kind = CommandType.None)
    {
        var editor = _TokenEditor;
        var ext = _SourceFileExtension;
        // Nothing is shown without both an editor and an extension.
        if (editor == null || ext == null)
            return;

        ErrorHandler.ThrowOnFailure(viewFrame.View.GetCaretPos(out var line, out var index));
        ErrorHandler.ThrowOnFailure(viewFrame.View.GetBuffer(out var buffer));
        // The span runs from column 0 to the caret index, so only the text before the caret is
        // examined.
        ErrorHandler.ThrowOnFailure(buffer.GetLineText(line, 0, line, index, out var caretLine));
        if (caretLine != null)
            caretLine = caretLine.TrimEnd(new char[] { '\0' });

        var tip = ext.FormatText(new LineSource(this._ProjectModel, buffer), caretLine);
        tip.Kind |= kind;

        if ((tip.Kind & CommandType.Completion) != 0)
        {
            // The view is attached to the language service before the completion or tip UI is
            // opened.
            _ProjectModel.AttachEditorElements(viewFrame.View, viewFrame);
            editor.Completion(viewFrame.View, LexicalTokenConverter.Convert(tip), ParseReason.DisplayMemberList);
        }
        else if ((tip.Kind & CommandType.MethodTip) != 0)
        {
            _ProjectModel.AttachEditorElements(viewFrame.View, viewFrame);
            editor.MethodTip(viewFrame.View, line, index, LexicalTokenConverter.Convert(tip));
        }
    }

    /// <summary>
    /// Returns null when the editor has no view context, when there is no extension, or when any
    /// exception is thrown.
    /// </summary>
    public string[] GetSuggestions(IVsTextLines lines, int line, int index, int methodIndex)
    {
        try
        {
            if (_TokenEditor?.GetViewContext(null) != null)
                return _SourceFileExtension?.GetContextMethods(_TokenEditor?.GetViewContext(null), new SourceCoordinates(line, index), methodIndex);
        }
        catch { }
        return null;
    }

    public void Execute(CommandData data)
    {
        _TokenEditor?.OnHiddenRegionsChanged(data);
    }

    public DocumentKey EditorHandle => _Source;

    public DocumentInfo ExtensionState => _SourceFileExtension?.DocumentInfo;

    /// <summary>
    /// Recreate or Discard rebuilds the extension whether or not the file is active, and Discard
    /// creates no new one. Otherwise, an inactive file without Force only records the pending
    /// change: Update(None) while inactive sets the flag, and SetActive(true) later starts the
    /// parse.
    /// </summary>
    public void Update(BackendRecreateMode mode = BackendRecreateMode.None)
    {
        if ((mode & (BackendRecreateMode.Recreate | BackendRecreateMode.Discard)) != 0)
        {
            Resetting?.Invoke(this, EventArgs.Empty);
            ResetExtension();
            if ((mode & BackendRecreateMode.Discard) == 0)
                _SourceFileExtension = _Owner.CreateSourceFileExtension(this);
            if (_SourceFileExtension != null)
                _SourceFileExtension.ActiveFileEditor = new FileEncodingManager(textLines);
            Reset?.Invoke(this, EventArgs.Empty);
        }
        else if (!IsActive && (mode & BackendRecreateMode.Force) == 0)
        {
            _HadChangesWhileBackgrounded = true;
            return;
        }

        // Reached after a rebuild as well, so a rebuild always starts a parse even on an inactive
        // file.
        _TokenEditor?.BeginParse();
    }

    public bool IsActive
    {
        get { return _IsActive; }
        private set { _IsActive = value; }
    }

    /// <summary>
    /// Built fresh from the current preferences on every read.
    /// </summary>
    public IndentationSettings IndentationOptions
    {
        get
        {
            var p = _ProjectModel.Preferences;
            return new IndentationSettings(p.IndentSize, p.InsertTabs);
        }
    }

    /// <summary>
    /// Setting the same value again does nothing; activation flushes a deferred parse once and
    /// clears the flag.
    /// </summary>
    internal void SetActive(bool isActive)
    {
        if (IsActive == isActive)
            return;

        IsActive = isActive;
        if (isActive && _HadChangesWhileBackgrounded)
        {
            _HadChangesWhileBackgrounded = false;
            _TokenEditor?.BeginParse();
        }
    }

    private bool _IsActive;
    private bool _HadChangesWhileBackgrounded;

    public string GetEntireText()
    {
        return VsTextLinesExtensions.GetText(textLines, SourceRange.EntireDocument, false);
    }

    /// <summary>
    /// Reads and writes a uint stored in the buffer's user data under a fixed GUID, treating the
    /// low 16 bits as the code page and leaving the high 16 bits alone.
    /// </summary>
    private class FileEncodingManager : IFileEncodingManager
    {
        private IVsTextLines _TextLines;

        public FileEncodingManager(IVsTextLines textLines)
        {
            _TextLines = textLines;
        }

        public int CurrentCodePage
        {
            get
            {
                // Returns 0 when the buffer lacks IVsUserData or the stored value is not a uint.
                var data = _TextLines as IVsUserData;
                if (data != null)
                {
                    var guid = new Guid("16417f39-a6b7-4c90-89fa-770d2c60440b");
                    data.GetData(ref guid, out var rawValue);
                    if (rawValue is uint)
                    {
                        uint value = (uint)rawValue;
                        // For example, a stored 0x000204E4 yields 0x04E4, which is 1252.
                        return (int)(value & 0xFFFF);
                    }
                }
                return 0;
            }
            set
            {
                var data = _TextLines as IVsUserData;
                if (data != null)
                {
                    var guid = new Guid("16417f39-a6b7-4c90-89fa-770d2c60440b");
                    data.GetData(ref guid, out var rawValue);
                    if (rawValue is uint)
                    {
                        uint flags = (uint)rawValue;
                        // Keeps the high half and replaces the low half; for example, 0x00020000
                        // with a value of 65001 becomes 0x0002FDE9.
                        flags &= 0xFFFF0000;
                        flags |= (uint)value;
                        // The message appears only when SetData succeeds; nothing happens if the
                        // value was never stored.
                        if (ErrorHandler.Succeeded(data.SetData(ref guid, flags)))
                            Dialogs2.ShowMessage("Encoding updated. Save the file to apply the changes.");
                    }
                }
            }
        }

        /// <summary>
        /// For each line but the last, the text from the end of line i to the start of line i+1 is
        /// that line's terminator. A terminator equal to a lone "\r" is replaced with "\n", while
        /// "\r\n" fails the comparison and stays. The count is shown afterwards.
        /// </summary>
        public void FixLineEndings()
        {
            ErrorHandler.ThrowOnFailure(this._TextLines.GetLineCount(out int lineCount));
            int replaced = 0;
            for (int i = 0; i < lineCount - 1; i++)
            {
                ErrorHandler.ThrowOnFailure(_TextLines.GetLengthOfLine(i, out var len));
                ErrorHandler.ThrowOnFailure(_TextLines.GetLineText(i, len, i + 1, 0, out var lastCharOnThisLine));
                if (lastCharOnThisLine == "\r")
                {
                    var sp = new TextSpan[1];
                    var txt = "\n";
                    // ReplaceLines takes a BSTR pointer; it is freed in finally even if
                    // ReplaceLines throws.
                    var bstr = Marshal.StringToBSTR(txt);
                    try
                    {
                        _TextLines.ReplaceLines(i, len, i + 1, 0, bstr, txt.Length, sp);
                    }
                    finally
                    {
                        Marshal.FreeBSTR(bstr);
                    }
                    replaced++;
                }
            }

            Dialogs2.ShowMessage($"Fixed {replaced} line endings.");
        }
    }
}

/// <summary>
/// Editing surface for a single IVsTextView, layered on SourceEditorBase, with its buffer and
/// CppSource handled by the base class.
/// </summary>
class TextViewEditor : SourceEditorBase,
    ISourceFileEditorWithSnippets,
    ParseContext,
    EditableSource,
    IFocusTrackingEditor,
    ISelectionEditor,
    CppProjectEngine.Interfaces.IOpenedSourceFileEditor,
    IWorkBlockingCookieCreator
{
    public readonly IVsTextView textView;
    public event Action<SourceCoordinates> CaretMoved;

    /// <summary>
    /// Starts at (-1,-1) so the first real caret position differs and raises CaretMoved.
    /// </summary>
    SourceCoordinates _LastCaret = new SourceCoordinates(-1, -1);

    public event EventHandler<ViewStateEventArgs> StateChanged;
    public event EventHandler<ExpansionEventArgs> TextChanged;

    bool _HasAnyViews;

    public TextViewEditor(CppLanguageService2 projectModel, IVsTextLines textLines, IVsTextView textView, CppSource tokenEditor)
        : base(projectModel, textLines, tokenEditor)
    {
        this.textView = textView;
    }

    /// <summary>
    /// For a snippet-capable view, the view's expansion requests are re-raised as TextChanged.
    /// </summary>
    public TextViewEditor(SnippetViewFilter view) : this(view.OwnerSource.Language, view.OwnerSource.GetTextLines(), view.TextView, view.OwnerSource)
    {
        view.ExpansionRequested += View_ExpansionRequested;
    }

    public SourceCoordinates CaretPosition
    {
        get
        {
            // With no view there is no caret, so Invalid is returned.
            if (textView == null)
                return SourceCoordinates.Invalid;
            textView.GetCaretPos(out var line, out var ch);
            return new SourceCoordinates(line, ch);
        }
        set
        {
            // With no view, ThrowOnFailure receives 0 (S_OK) and passes, and CaretMoved is still
            // raised.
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

            TextSpan[] span = new TextSpan[1];
            ErrorHandler.ThrowOnFailure(textView.GetSelectionSpan(span));
            return new SourceRange(new SourceCoordinates(span[0].iStartLine, span[0].iStartIndex), new SourceCoordinates(span[0].iEndLine, span[0].iEndIndex));
        }
        set
        {
            if (textView != null)
                CppSource.SelectRange(textView, value);
        }
    }

    public void InsertCodeSnippet(string snippet, SourceRange replacedRange)
    {
        // The snippet is not inserted here; it is stored as a pending replacement on the editor
        // context, and nothing happens if there is no context.
        editorContext?.SetPendingReplacement(snippet, replacedRange);
    }

    public override void ReplaceText(SourceRange range, string text)
    {
        // Single-line ranges go through the view with length = end offset - start offset, so
        // (3,4)-(3,10) replaces 6 characters; multi-line ranges or a missing view fall back to the
        // base class. Null text becomes an empty string of length 0.
        if (range.InclusiveStart.Line == range.ExclusiveEnd.Line && textView != null)
            ErrorHandler.ThrowOnFailure(textView.ReplaceTextOnLine(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset, text ?? "", text?.Length ?? 0));
        else
            base.ReplaceText(range, text);
    }

    public void OnCaretMoved()
    {
        try
        {
            // With no listeners, the last caret is reset to Invalid so a later subscriber is told
            // the current position even if it has not moved.
            if (this.CaretMoved == null)
            {
                _LastCaret = SourceCoordinates.Invalid;
                return;
            }

            SourceCoordinates newLocation = new SourceCoordinates();
            // GetCaretPos writes straight into the struct's fields.
            if (this.textView != null && ErrorHandler.Succeeded(textView.GetCaretPos(out newLocation.Line, out newLocation.CharOffset)))
            {
                if (newLocation != this._LastCaret)
                {
                    _LastCaret = newLocation;
                    this.CaretMoved?.Invoke(newLocation);
                    // A pending replacement timed PreExecution is dropped once the caret actually
                    // moves.
                    if (editorContext?.pendingReplacement?.Timing == SnippetViewFilter.ActionTiming.PreExecution)
                        editorContext.pendingReplacement = null;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so caret tracking cannot break the caller.
            editorContext?.Language?.Owner?.DebugLogger?.LogException(ex, "while trying to process caret move", LogSeverity2.Error);
        }
    }

    internal void SetParseState(ViewStateChange change)
    {
        // Any change other than ViewCreated clears the flag.
        _HasAnyViews = change == ViewStateChange.ViewCreated;
        StateChanged?.Invoke(this, new ViewStateEventArgs(change));
    }

    /// <summary>
    /// Yes when a view exists, Maybe when this buffer is the tracker's active document, otherwise
    /// No.
    /// </summary>
    public ApplicableTextState ParseState
    {
        get
        {
            if (_HasAnyViews)
                return ApplicableTextState.Yes;
            if (project.DocumentTracker.ActiveDocument.textLines == textLines)
                return ApplicableTextState.Maybe;
            else
                return ApplicableTextState.No;
        }
    }

    /// <summary>
    /// Returns null when the buffer does not support compound actions, so callers must handle null;
    /// disposing the result closes the action opened here.
    /// </summary>
    public IDisposable BeginUndoAction(string description = null)
    {
        if (textLines is IVsCompoundAction action)
            return new CompoundAction(action, description ?? "Reformat code");
        return null;
    }

    class CompoundAction : IDisposable
    {
        private readonly IVsCompoundAction _Action;

        public CompoundAction(IVsCompoundAction action, string description)
        {
            _Action = action;
            _Action.OpenCompoundAction(description);
        }

        public void Dispose()
        {
            _Action.CloseCompoundAction();
        }
    }

    /// <summary>
    /// Nesting counter read by GetUndoUnit; each true call must be matched by a false one.
    /// </summary>
    public void AdjustCompoundDepth(bool value)
    {
        if (value)
            _CompoundDepth++;
        else
            _CompoundDepth--;
    }

    int _CompoundDepth;
    UndoUnit _UndoUnit;
    /// <summary>
    /// Returns null at depth 0; otherwise it returns one lazily created unit that is reused by
    /// later calls.
    /// </summary>
    public IUndoUnit GetUndoUnit()
    {
        if (_CompoundDepth == 0)
            return null;
        return _UndoUnit ?? (_UndoUnit = new UndoUnit());
    }

    private class UndoUnit : UndoUnitBase, IUndoUnit
    {
        public UndoUnit() { }
    }

    /// <summary>
    /// Same value as the CaretPosition getter, including Invalid when there is no view.
    /// </summary>
    public SourceCoordinates GetCaretCoordinates()
    {
        return CaretPosition;
    }

    private void View_ExpansionRequested(object sender, ExpansionEventArgs e)
    {
        TextChanged?.Invoke(sender, e);
    }
}
