/*
 * Binds one Visual Studio text buffer to the code-sense engine, owning its colorizer, its current
 * CodeSource view, a TextViewRegistry and a language extension created by the host. The
 * constructor looks up the tracked document, subscribes to its rename and save events and gives
 * the extension an encoding manager. A rename rebuilds the extension, and a save reparses when
 * ParseFlags ask for it. Reparse can rebuild or drop the extension, raising Changed before and
 * Reparsed after, or defer parsing while the file is inactive until SetActive runs it. The closed
 * handler fires only after both the view and the colorizer have closed, in either order.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

class SourceFile : IDisposable, IDocumentHandle2
{
    public readonly IVsTextLines textLines;
    public readonly TextViewRegistry viewRegistry;
    readonly VisualGdbLanguageService _service;
    readonly DocumentTracker.OpenDocument2 _document;
    readonly ExtraImageSource _host;
    /// <summary>
    /// Created lazily by GetParser and set back to null by the colorizer's close callback.
    /// </summary>
    LineColorizer _colorizer;
    /// <summary>
    /// Set by CreateView and cleared in OnViewClosed, which is attached to the view's Changed
    /// event.
    /// </summary>
    CodeSource _view;
    ISourceFile _extension;
    readonly SourceFileHandler _closedHandler;
    public MemberInfo[] decorations;
    /// <summary>
    /// Set when a reparse without Force is requested while inactive; consumed by SetActive.
    /// </summary>
    bool _reparsePending;

    public event EventHandler Changed;
    public event EventHandler Reparsed;

    public CodeSource View
    {
        get { return _view; }
    }

    public SourceFile(IVsTextLines lines, VisualGdbLanguageService service, ExtraImageSource host, SourceFileHandler closedHandler)
    {
        textLines = lines;
        viewRegistry = new TextViewRegistry(lines, service);
        _service = service;
        _document = service.DocumentTracker.FindByTextLines(textLines);
        _host = host;
        _closedHandler = closedHandler;
        // An unresolvable path still yields a SourceFile; it is only logged as a warning.
        Path = new DocumentPath(service.ResolveDocumentPath(lines), null, null);
        if (!Path.IsValid)
            host.DebugLogger.Log("Created a source file object without a valid path. Possibly using unsupported WSL paths.", Constants.Warning);
        if (_document == null)
            host.DebugLogger.Log(string.Format("Created a source file object for {0} without a valid editor.", Path), Constants.Error);

        // The host may return no extension; every later use of _extension checks for null.
        _extension = host.CreateSourceFileExtension(this);
        if (_extension != null)
            _extension.EncodingManager = new FileEncodingManager(lines);

        if (_document != null)
        {
            _document.Renamed += OnDocumentRenamed;
            _document.Saved += OnDocumentSaved;
            // Links the tracked document back to this object until Dispose clears it.
            _document.Annotation = this;
        }
    }

    public ParseFlagsEnum ParseFlags { get; set; }

    void OnDocumentSaved(DocumentBase sender, EventArgs e)
    {
        if ((ParseFlags & ParseFlagsEnum.ReparseOnSave) != 0)
            Reparse(ReparseKind.None);
    }

    void OnDocumentRenamed(DocumentBase sender, FilePathEventArgs e)
    {
        Path = e.Path;
        // The extension is rebuilt after a rename, so the new one is created against the updated
        // Path.
        Reparse(ReparseKind.RecreateExtension);
    }

    public void ResetExtension()
    {
        // The encoding manager is detached first, then the extension is disposed and the field
        // cleared.
        if (_extension != null)
            _extension.EncodingManager = null;
        ActionDisposable.DisposeAndClear(ref _extension);
    }

    public LineColorizer GetParser()
    {
        // Reads the field once, so a close callback clearing it concurrently cannot yield null
        // here.
        var colorizer = _colorizer;
        if (colorizer != null)
            return colorizer;

        var scanner = new CppScanner(textLines, _host.GetTokenizer(), this, _service);
        colorizer = new LineColorizer(_service, textLines, scanner, OnColorizerClosed, this, false);
        _colorizer = colorizer;
        return colorizer;
    }

    public CodeSource CreateView()
    {
        // The view is built on the colorizer, so one is created first if none exists.
        if (_colorizer == null)
            GetParser();

        CommentSettings comments = _host.Commenter;
        var view = new CodeSource(_service, textLines, _colorizer, new CommentInfo
        {
            BlockEnd = comments.BlockEnd,
            BlockStart = comments.BlockStart,
            LineStart = comments.LineStart,
            UseLineComments = comments.UseLineComments
        }, this);
        _view = view;
        view.Changed += OnViewClosed;
        return view;
    }

    void OnViewClosed(object sender, EventArgs e)
    {
        _view = null;
        // The handler runs only if the colorizer has already closed; OnColorizerClosed covers the
        // reverse order.
        if (_colorizer == null && _closedHandler != null)
            _closedHandler(this);
    }

    void OnColorizerClosed(LineColorizer colorizer)
    {
        _colorizer = null;
        if (_view == null && _closedHandler != null)
            _closedHandler(this);
    }

    /// <summary>
    /// Unhooks the document events, then disposes the colorizer and the extension through
    /// ActionDisposable.DisposeAndClear; the view field is left untouched.
    /// </summary>
    public void Dispose()
    {
        if (_document != null)
        {
            _document.Annotation = null;
            _document.Renamed -= OnDocumentRenamed;
            _document.Saved -= OnDocumentSaved;
        }

        ActionDisposable.DisposeAndClear(ref _colorizer);
        ActionDisposable.DisposeAndClear(ref _extension);
    }

    public ISourceFile Extension
    {
        get { return _extension; }
    }

    public DocumentPath Path { get; private set; }

    public void ShowCompletionOrTip(CommandFilter.PendingCommand pending, CommandStatus extraTriggers = CommandStatus.None)
    {
        // Works on local copies of the view and the extension so both stay consistent for the
        // whole call.
        var view = _view;
        var extension = _extension;
        if (view == null || extension == null)
            return;

        ErrorHandler.ThrowOnFailure(pending.View.GetCaretPos(out var line, out var column));
        ErrorHandler.ThrowOnFailure(pending.View.GetBuffer(out IVsTextLines buffer));
        ErrorHandler.ThrowOnFailure(buffer.GetLineText(line, 0, line, column, out string text));
        if (text != null)
            text = text.TrimEnd('\0');

        NativeTokenInfo info = extension.ClassifyToken(new TokenColorState(_service, buffer), text);
        // Callers can force triggers that the classifier did not report.
        info.Trigger |= extraTriggers;

        // A member-list trigger takes precedence: if both triggers are set, only the member list
        // is shown.
        if ((info.Trigger & CommandStatus.MemberSelect) != 0)
        {
            _service.SetSourceSession(pending.View, pending);
            view.Completion(pending.View, TokenConversions.ToTokenInfo(info), ParseReason.DisplayMemberList);
            return;
        }

        if ((info.Trigger & CommandStatus.ParameterInfo) != 0)
        {
            _service.SetSourceSession(pending.View, pending);
            view.MethodTip(pending.View, line, column, TokenConversions.ToTokenInfo(info));
        }
    }

    public string[] GetSignatures(IVsTextLines lines, int line, int column, int count)
    {
        try
        {
            // Returns null when there is no view, no buffer info, no extension, or any exception
            // is thrown.
            if (_view?.GetBufferInfo(null) != null)
                return _extension?.GetCompletionWords(_view?.GetBufferInfo(null), new SourceCoordinates(line, column), count);
        }
        catch
        {
        }
        return null;
    }

    public void ApplyChange(BufferChange change)
    {
        _view?.NotifyChange(change);
    }

    public DocumentBase Buffer
    {
        get { return _document; }
    }

    public SourceTree Navigation
    {
        get { return _extension?.Tree; }
    }

    public void Reparse(ReparseKind kind = ReparseKind.None)
    {
        // RecreateExtension and DropExtension both dispose the current extension, but only
        // RecreateExtension builds a new one. A parse then starts whether the file is active or
        // not.
        if ((kind & (ReparseKind.RecreateExtension | ReparseKind.DropExtension)) != 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
            ResetExtension();
            if ((kind & ReparseKind.DropExtension) == 0)
                _extension = _host.CreateSourceFileExtension(this);
            if (_extension != null)
                _extension.EncodingManager = new FileEncodingManager(textLines);
            Reparsed?.Invoke(this, EventArgs.Empty);
        }
        else if (!IsActive && (kind & ReparseKind.Force) == 0)
        {
            _reparsePending = true;
            return;
        }

        // With no view, nothing is parsed and no request is recorded.
        _view?.BeginParse();
    }

    /// <summary>
    /// How the code sense treats this document; null gives the default treatment.
    /// </summary>
    public DocumentOptions Options { get; set; }

    /// <summary>
    /// The code sense's request to redo the document: when the engine's data for the file changed
    /// (Full), the extension is made anew; otherwise the file is parsed again.
    /// </summary>
    public void Update(UpdateKinds kind)
    {
        Reparse(kind == UpdateKinds.Full ? ReparseKind.RecreateExtension : ReparseKind.None);
    }

    public bool IsActive { get; private set; }

    public IndentSettings IndentSettings
    {
        get
        {
            LanguagePreferences preferences = _service.Preferences;
            // Built fresh from the language preferences on each read, so preference changes apply
            // immediately.
            return new IndentSettings(preferences.IndentSize, preferences.InsertTabs);
        }
    }

    internal void SetActive(bool active)
    {
        // Repeating the same state does nothing, so a pending parse starts only on a real change
        // to active.
        if (IsActive == active)
            return;
        IsActive = active;
        if (active && _reparsePending)
        {
            _reparsePending = false;
            _view?.BeginParse();
        }
    }

    public string GetText()
    {
        return VsTextExtensions.GetText(textLines, SourceRange.EntireDocument, false);
    }

    /// <summary>
    /// The code page sits in the low 16 bits of a uint flags value kept in the buffer's user data,
    /// and setting it preserves the high 16 bits.
    /// </summary>
    class FileEncodingManager : CppProjectEngine.Interfaces.IFileEncodingManager
    {
        static readonly Guid EncodingKey = new Guid("16417F39-A6B7-4C90-89FA-770D2C60440B");

        readonly IVsTextLines _lines;

        public FileEncodingManager(IVsTextLines lines)
        {
            _lines = lines;
        }

        public int CurrentCodePage
        {
            get
            {
                var userData = _lines as IVsUserData;
                if (userData != null)
                {
                    Guid key = EncodingKey;
                    userData.GetData(ref key, out object data);
                    if (data is uint)
                    {
                        uint flags = (uint)data;
                        // For example, flags 0x00020352 give 0x0352, which is 850.
                        return (int)(flags & 0xFFFF);
                    }
                }
                // Returns 0 when the buffer has no user data or the stored value is not a uint.
                return 0;
            }
            set
            {
                var userData = _lines as IVsUserData;
                if (userData != null)
                {
                    Guid key = EncodingKey;
                    userData.GetData(ref key, out object data);
                    if (data is uint)
                    {
                        uint flags = (uint)data;
                        flags &= 0xFFFF0000;
                        // For example, flags 0x00020352 set to 1252 give 0x00020000 | 0x04E4 =
                        // 0x000204E4.
                        flags |= (uint)value;
                        // The confirmation appears only when the write succeeds; if no uint value
                        // was stored, nothing is written.
                        if (ErrorHandler.Succeeded(userData.SetData(ref key, flags)))
                            ErrorReporter.ShowMessage("Encoding updated. Save the file to apply the changes.");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the break text between each line's end and the next line's start, turning a lone
        /// "\r" into "\n" and leaving "\r\n" alone. The last line has no break after it and is
        /// skipped, and because a break is swapped for a break, the line count and loop bound stay
        /// valid.
        /// </summary>
        public void FixLineEndings()
        {
            ErrorHandler.ThrowOnFailure(_lines.GetLineCount(out var lineCount));
            int fixedCount = 0;
            for (int line = 0; line < lineCount - 1; line++)
            {
                ErrorHandler.ThrowOnFailure(_lines.GetLengthOfLine(line, out var length));
                ErrorHandler.ThrowOnFailure(_lines.GetLineText(line, length, line + 1, 0, out string ending));
                if (ending == "\r")
                {
                    var changedSpan = new TextSpan[1];
                    string replacement = "\n";
                    // The BSTR is freed in the finally block, even when ReplaceLines throws.
                    IntPtr bstr = Marshal.StringToBSTR(replacement);
                    try
                    {
                        _lines.ReplaceLines(line, length, line + 1, 0, bstr, replacement.Length, changedSpan);
                    }
                    finally
                    {
                        Marshal.FreeBSTR(bstr);
                    }
                    fixedCount++;
                }
            }
            ErrorReporter.ShowMessage(string.Format("Fixed {0} line endings.", fixedCount));
        }
    }

    /// <summary>
    /// Called once both the view and the colorizer of a SourceFile have closed.
    /// </summary>
    public delegate void SourceFileHandler(SourceFile file);
}
