/*
 * Declares the parser, tokenizer and per-file contracts of a language service. A parser takes an
 * IParseRequest that carries the source tree, input, reason, command kind and visible range, and
 * it reports progress through SetProgress. Tokenizers work one line at a time. They take the lexer
 * state by ref, so each call can both read it and update it. ISourceFile gathers the per-file
 * editor features, such as completion, formatting, commenting and saving and restoring state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa.Editor.Coordinates;

public interface IParser
{
    ParseResult Parse(IParseRequest request, bool background);
}

public interface IParseRequest
{
    SourceTree Tree { get; }

    ParseInputData Input { get; }

    void SetProgress(int progress);

    ParseHandler Handler { get; }

    ParseReasonWrapper Reason { get; }

    CommandKind Kind { get; }

    ViewRange VisibleRange { get; }
}

public interface ITokenizer
{
    /// <summary>
    /// Because state is ref, an implementation can return updated lexer state to the caller
    /// alongside the lazily enumerable tokens.
    /// </summary>
    IEnumerable<NativeTokenInfo> TokenizeLine(ITextBuffer2 buffer, string line, ref int state, ISourceFile sourceFile);
}

public interface LineTokenizer : ITokenizer
{
    /// <summary>
    /// Extends the same per-line call with the line number and an incremental flag.
    /// </summary>
    IEnumerable<NativeTokenInfo> TokenizeLineEx(ITextBuffer2 buffer, int lineNumber, string line, ref int state, ISourceFile sourceFile, bool incremental);
}

public interface ISourceFile : IDisposable
{
    void RequestCompletion(EditorSession session, SourceChange trigger, CompletionCallback callback);

    void OnSnippetCharTyped(ISourceFileEditorWithSnippets editor, char ch);

    /// <summary>
    /// handled is ref, so an implementation can mark the character as consumed. If the
    /// implementation leaves it untouched, the caller's value stays.
    /// </summary>
    void OnCharTyped(EditorSession session, char ch, ref bool handled);

    bool HandlesCommands { get; }

    int QueryCommandStatus(EditorSession session, ExecCommandId command);

    /// <summary>
    /// Both command methods return int codes for the caller to interpret. ExecuteCommand passes its
    /// input and output as raw pointers, which the caller must keep valid for the call.
    /// </summary>
    int ExecuteCommand(EditorSession session, ExecCommandId command, uint options, IntPtr input, IntPtr output);

    void OnCaretLineChanged(EditorSession session, int line);

    NativeTokenInfo ClassifyToken(ITextBuffer2 buffer, string text);

    string[] GetCompletionWords(EditorSession session, SourceCoordinates position, int maxCount);

    SourceRange GetWordRange(EditorSession session, SourceCoordinates position);

    string GetLineIndent(EditorSession session, int line, out string trailer);

    /// <summary>
    /// The edits come back as an IEnumerable, and the nullable out parameter lets the method report
    /// that there is no new selection.
    /// </summary>
    IEnumerable<TextChange> Format(EditorSession session, SourceRange range, FormatMode mode, out SourceRange? newSelection);

    GalleRio.IUniversalSmartTagManager Features { get; }

    AnnotationSource Annotations { get; }

    Adornment CreateAdornment(ICodeWindowView snapshot);

    bool CanExecuteExpansion(ExpansionCommand command, EditorSession session);

    void ExecuteExpansion(ExpansionCommand command, EditorSession session, GalleRio.ICodeMapProvider options);

    /// <summary>
    /// SaveState and RestoreState exchange state as an untyped object, so only the implementation
    /// knows its shape.
    /// </summary>
    void SaveState(EditorSession session, out object state);

    void RestoreState(EditorSession session, object state);

    bool ShowContextMenu(Point location, ThreadStart callback);

    /// <summary>
    /// span is passed by ref, so the implementation can update the range after commenting or
    /// uncommenting.
    /// </summary>
    bool CommentOrUncommentLines(ISourceFileEditorWithSnippets editor, ref TextSpan span, bool comment);

    Guid LanguageGuid { get; }

    /// <summary>
    /// This property is set-only, so the encoding manager can be assigned through this interface
    /// but not read back.
    /// </summary>
    IFileEncodingManager EncodingManager { set; }

    bool IsLoaded { get; }

    SourceTree Tree { get; }
}
