/*
 * Wraps an IParseService and turns editor parse sources into typed parse requests. CreateParser
 * picks a request kind from the source's Reason and submits it to the wrapped service. Right after
 * Submit returns, it copies the request's typed result into a ParseContext and, when spans were
 * requested, attaches what the service gave a ParseResultCollector. GetService and Submit forward
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing;

class ParseRequestDispatcher : IParser, IParseService
{
    private readonly IParseService _Service;

    public ParseRequestDispatcher(IParseService service)
    {
        _Service = service;
    }

    /// <summary>
    /// Acts only when the cursor is on the lexer position's line and to its right. It takes the
    /// string b_4 returns for the span between them, trims leading spaces and tabs, and checks
    /// every character with CharClassifier.b. The source is rewound to the cursor offset only if
    /// all characters pass.
    /// </summary>
    private static void AdvanceToCursor(IParseSource source)
    {
        SourceCoordinates cursor = source.Buffer.c_4_2();
        if (cursor.Line == source.Lexer.a.Line && cursor.CharOffset > source.Lexer.a.CharOffset)
        {
            string typedText = ((IEditorBuffer)source.Buffer).b_4(TextSpan2.r(cursor.Line, source.Lexer.a.CharOffset, cursor.CharOffset), true).TrimStart(' ', '\t');
            bool hasOtherChars = false;
            foreach (char ch in typedText)
            {
                if (!CharClassifier.b(ch))
                {
                    hasOtherChars = true;
                    break;
                }
            }
            if (!hasOtherChars)
                source.Rewind(cursor.CharOffset);
        }
    }

    public ParseContext CreateParser(IParseSource source, bool collectSpans)
    {
        ParseContext result = default(ParseContext);
        ParseResultCollector collector = null;
        // Without a collector, SpanGroups in the result stays null.
        if (collectSpans)
            collector = new ParseResultCollector();

        SourceParseRequest request;
        Action storeResult;
        switch (source.Reason)
        {
            case ParseReasonWrapper.MemberSelect:
            case ParseReasonWrapper.MemberSelectAndHighlightBraces:
            case ParseReasonWrapper.CompleteWord:
            case ParseReasonWrapper.DisplayMemberList:
                {
                    // Only a source with no explicit cursor is moved up to the editor cursor
                    // first.
                    if (source.Cursor == null)
                        AdvanceToCursor(source);
                    // The last argument is false only for MemberSelectAndHighlightBraces and true
                    // for the other three completion reasons.
                    var completionRequest = new SourceParseRequest.CodeComplete(source.Scope, source.Lexer, source.Buffer, source.Cursor, collector, source.Reason != ParseReasonWrapper.MemberSelectAndHighlightBraces);
                    // The closure runs after Submit and writes into the local result, which is a
                    // struct, so the captured variable, not a copy, receives the value.
                    storeResult = () => result.SourceFile = ((SourceParseRequest.TypedBraced<CompletionList>)completionRequest).Result;
                    request = completionRequest;
                    break;
                }
            case ParseReasonWrapper.MethodTip:
                {
                    var methodTipRequest = new SourceParseRequest.MethodTip(source.Scope, source.Lexer, source.Buffer, source.Cursor, collector);
                    storeResult = () => result.ImportList = ((SourceParseRequest.TypedBraced<IImportList>)methodTipRequest).Result;
                    request = methodTipRequest;
                    break;
                }
            case ParseReasonWrapper.Goto:
                {
                    var goToRequest = new SourceParseRequest.GoTo(source.Scope, source.Lexer, source.Buffer, source.Cursor, collector, source.Errors);
                    storeResult = () => result.ProjectRef = ((SourceParseRequest.TypedBraced<GoToTarget>)goToRequest).Result;
                    request = goToRequest;
                    break;
                }
            case ParseReasonWrapper.QuickInfo:
                {
                    var dataTipRequest = new SourceParseRequest.DataTip(source.Scope, source.Lexer, source.Buffer, source.Cursor, collector);
                    storeResult = () => result.SymbolRef = ((SourceParseRequest.TypedBraced<DataTipInfo>)dataTipRequest).Result;
                    request = dataTipRequest;
                    break;
                }
            case ParseReasonWrapper.Check:
                {
                    var checkRequest = new SourceParseRequest.Check(source.Scope, source.Lexer, source.Buffer, source.Cursor, collector);
                    storeResult = () => result.Scope = ((SourceParseRequest.TypedBraced<CheckResult>)checkRequest).Result;
                    request = checkRequest;
                    break;
                }
            default:
                // Any other reason sends a plain Core request; no typed result is stored, so the
                // ParseContext keeps its default fields apart from SpanGroups.
                request = new SourceParseRequest.Core(source.Scope, source.Lexer, source.Buffer, source.Cursor, collector);
                storeResult = null;
                break;
        }

        _Service.Submit(request);
        storeResult?.Invoke();

        // Null when there is no collector or the service never set results; otherwise ToList takes
        // a snapshot of the given sequence.
        result.SpanGroups = collector?.Results?.ToList();
        return result;
    }

    public bool GetService<T>()
    {
        return _Service.GetService<T>();
    }

    public void Submit(SourceParseRequest request)
    {
        _Service.Submit(request);
    }

    /// <summary>
    /// Keeps whatever sequence the service passes to SetResults, without copying it.
    /// </summary>
    private class ParseResultCollector : IResultCollector
    {
        public IEnumerable<TextSpan2[]> Results { get; private set; }

        public void SetResults(IEnumerable<TextSpan2[]> results)
        {
            Results = results;
        }
    }
}
