/*
 * Turns editor parse requests into typed source parse requests and submits them to an inner sink.
 * Parse chooses a request kind from the reason, submits it, reads that request's result right
 * after submission and copies it into the matching field of the returned ParseResult. Scope
 * information is gathered only when asked for, and direct submissions and type queries pass
 * straight through.
 */
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;
using System;
using System.Linq;

internal class ParseRequestDispatcher : IParser, ISourceParseRequestSink
{
    private readonly ISourceParseRequestSink _Inner;

    public ParseRequestDispatcher(ISourceParseRequestSink inner)
    {
        _Inner = inner;
    }

    /// <summary>
    /// When the view's caret is further along the same line than the request's caret, and the text
    /// between them (with leading spaces and tabs removed) is all identifier characters, progress
    /// moves to the view's caret; for example, carets at 10 and 13 over "foo" give 13, but over
    /// "fo(" nothing changes.
    /// </summary>
    private static void ExtendCompletionWordToCaret(IParseRequest request)
    {
        SourceCoordinates caret = ((EditorView)request.Handler).Coordinates;
        if (caret.Line == request.Input.Caret.Line && caret.CharOffset > request.Input.Caret.CharOffset)
        {
            string typedText = ((ITextSource)request.Handler).TextInRange(SourceRange.MakeSingleLine(caret.Line, request.Input.Caret.CharOffset, caret.CharOffset), true).TrimStart(' ', '\t');
            if (typedText.All(Lexer2.IsIdentifierChar))
                request.SetProgress(caret.CharOffset);
        }
    }

    public ParseResult Parse(IParseRequest request, bool collectScopes)
    {
        ParseResult result = default(ParseResult);
        ParseResultCollector collector = null;
        if (collectScopes)
            collector = new ParseResultCollector();

        SourceParseRequest parseRequest;
        Action applyResult;
        switch (request.Reason)
        {
            case ParseReasonWrapper.MemberSelect:
            case ParseReasonWrapper.MemberSelectAndHighlightBraces:
            case ParseReasonWrapper.CompleteWord:
            case ParseReasonWrapper.DisplayMemberList:
                // The caret extension is applied only when the request has no visible range.
                if (request.VisibleRange == null)
                    ExtendCompletionWordToCaret(request);
                // The final argument is false only for MemberSelectAndHighlightBraces.
                var completeRequest = new SourceParseRequest.CodeComplete(request.Tree, request.Input, request.Handler, request.VisibleRange, collector, request.Reason != ParseReasonWrapper.MemberSelectAndHighlightBraces);
                // Each lambda captures the local result, so invoking it after Submit writes into
                // the value that is returned.
                applyResult = () => result.FileInfo = completeRequest.Result;
                parseRequest = completeRequest;
                break;
            case ParseReasonWrapper.MethodTip:
                var methodTipRequest = new SourceParseRequest.MethodTip(request.Tree, request.Input, request.Handler, request.VisibleRange, collector);
                applyResult = () => result.Outline = methodTipRequest.Result;
                parseRequest = methodTipRequest;
                break;
            case ParseReasonWrapper.Goto:
                var goToRequest = new SourceParseRequest.GoTo(request.Tree, request.Input, request.Handler, request.VisibleRange, collector, request.Kind);
                applyResult = () => result.Symbols = goToRequest.Result;
                parseRequest = goToRequest;
                break;
            case ParseReasonWrapper.QuickInfo:
                var dataTipRequest = new SourceParseRequest.DataTip(request.Tree, request.Input, request.Handler, request.VisibleRange, collector);
                applyResult = () => result.Declaration = dataTipRequest.Result;
                parseRequest = dataTipRequest;
                break;
            case ParseReasonWrapper.Check:
                var checkRequest = new SourceParseRequest.Check(request.Tree, request.Input, request.Handler, request.VisibleRange, collector);
                applyResult = () => result.Completions = checkRequest.Result;
                parseRequest = checkRequest;
                break;
            default:
                // Any other reason submits a Core request and leaves every result field except
                // Scopes at its default.
                parseRequest = new SourceParseRequest.Core(request.Tree, request.Input, request.Handler, request.VisibleRange, collector);
                applyResult = null;
                break;
        }

        _Inner.Submit(parseRequest);
        applyResult?.Invoke();

        // Scopes is null when collection was not requested, and otherwise holds whatever was
        // passed to SetResults, or null if it was never called.
        result.Scopes = collector?.Results;
        return result;
    }

    public bool SupportsType<T>()
    {
        return _Inner.SupportsType<T>();
    }

    public void Submit(SourceParseRequest request)
    {
        _Inner.Submit(request);
    }

    private class ParseResultCollector : IScopeCollector
    {
        public ScopeInfo[] Results { get; private set; }

        public void SetResults(ScopeInfo[] scopes)
        {
            Results = scopes;
        }
    }
}
