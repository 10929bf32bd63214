using ZalmeZa.Editor.Coordinates;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// Wraps a Visual Studio parse request for the language engine.
/// </summary>
/// <seealso cref="IParseRequest" />
public class ParseRequestContext : IParseRequest
{
    /// <summary>
    /// The parse input passed to the engine
    /// </summary>
    private readonly ParseInputData _parseData;
    /// <summary>
    /// The original Visual Studio request
    /// </summary>
    private readonly Microsoft.VisualStudio.Package.ParseRequest _vsRequest;
    /// <summary>
    /// The _view
    /// </summary>
    private readonly ViewRange _view;
    /// <summary>
    /// The parse handler
    /// </summary>
    private readonly ParseHandler _handler;
    /// <summary>
    /// The source tree of the file
    /// </summary>
    private readonly SourceTree _context;

    /// <summary>
    /// Gets the parse input.
    /// </summary>
    public ParseInputData Input
    {
        get { return _parseData; }
    }

    /// <summary>
    /// Gets the view range.
    /// </summary>
    public ViewRange VisibleRange
    {
        get { return _view; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ParseRequestContext"/> class.
    /// </summary>
    /// <param name="languageService">The language service.</param>
    /// <param name="vsRequest">The vs request.</param>
    /// <param name="handler">The parse handler.</param>
    internal ParseRequestContext(VisualGdbLanguageService languageService, Microsoft.VisualStudio.Package.ParseRequest vsRequest, ParseHandler handler)
    {
        // Completion matching is on only when the sink is this package's ParseSink and reports a
        // match.
        bool isStandalone;
        CodeSource.ParseSink Sink = (vsRequest?.Sink as CodeSource.ParseSink);
        isStandalone = (Sink != null && Sink.IsMatching);
        this._vsRequest = vsRequest;
        // The tree stays null whenever any link from the sink to the source file is missing.
        _context = (vsRequest.Sink as CodeSource.ParseSink)?.Owner?.Host?.Extension?.Tree;
        // Position and token come from the VS request; a null request throws here despite the null
        // check on the sink above.
        _parseData = new ParseInputData(_vsRequest.FileName, _vsRequest.Text, new SourceCoordinates(_vsRequest.Line, _vsRequest.Col), TokenConversions.ToTokenSpan(vsRequest.TokenInfo), isStandalone);
        _handler = handler;

        if (vsRequest.View != null)
        {
            CommandFilter.PendingCommand pending = languageService.GetSourceSession(vsRequest.View);
            if (pending != null)
            {
                SourceRange range = SourceRange.Invalid;
                // Only the first span of the pending command is used; with no spans the range
                // stays Invalid.
                if (pending.Spans != null && pending.Spans.Length != 0)
                    range = VsTextExtensions.ToSourceRange(pending.Spans[0]);
                // The view range stays null when the request has no view or no pending command.
                _view = new ViewRange(range, pending.Text);
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether completion is enabled for this request.
    /// </summary>
    public bool IsCompletionEnabled
    {
        get
        {
            CodeSource.ParseSink source = _vsRequest?.Sink as CodeSource.ParseSink;
            return (source != null) && source.IsMatching;
        }
    }

    /// <summary>
    /// Gets the source file behind the request.
    /// </summary>
    public ISourceFile ParseSink
    {
        get
        {
            CodeSource.ParseSink source = _vsRequest.Sink as CodeSource.ParseSink;
            if (source == null)
                return null;
            // Owner and Host are not null-checked here, unlike the tree lookup in the constructor.
            return source.Owner.Host.Extension;
        }
    }

    /// <summary>
    /// Gets the parse handler.
    /// </summary>
    public ParseHandler Handler
    {
        get { return _handler; }
    }

    /// <summary>
    /// Gets the parse reason.
    /// </summary>
    public ParseReasonWrapper Reason
    {
        get { return (ParseReasonWrapper)_vsRequest.Reason; }
    }

    /// <summary>        
    /// Gets the token of the request.
    /// </summary>
    public NativeTokenInfo TokenInfo
    {
        get
        {
            return TokenConversions.ToNativeToken(_vsRequest.TokenInfo);
        }
    }

    /// <summary>
    /// Sets the column and refreshes the time stamp.
    /// </summary>
    /// <param name="column">The column.</param>
    public void SetProgress(int column)
    {
        _vsRequest.Col = column;
        CodeSource.ParseSink source = _vsRequest.Sink as CodeSource.ParseSink;
        if (source != null)
            _vsRequest.Timestamp = source.Owner.ChangeCount;
    }

    /// <summary>
    /// Gets the time stamp.
    /// </summary>
    public int Timestamp
    {
        get { return _vsRequest.Timestamp; }
    }

    /// <summary>
    /// Gets the code source.
    /// </summary>
    internal CodeSource HostPackage
    {
        get
        {
            return (_vsRequest?.Sink as CodeSource.ParseSink)?.Owner;
        }
    }

    /// <summary>
    /// Gets the command that triggered the request.
    /// </summary>
    public CommandKind Kind
    {
        get
        {
            CodeSource host = HostPackage;
            // Without an owning code source no command is reported.
            return host != null ? TokenConversions.ToCommandKind(host.CommandId) : CommandKind.None;
        }
    }

    /// <summary>
    /// Gets the source tree.
    /// </summary>
    public SourceTree Tree
    {
        get { return _context; }
    }
}
