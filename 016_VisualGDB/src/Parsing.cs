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
    /// state is read and written back, so the value left by one line's call can seed the call for
    /// the next line.
    /// </summary>
    IEnumerable<NativeTokenInfo> TokenizeLine(ITextBuffer2 buffer, string line, ref int state, ISourceFile sourceFile);
}

public interface LineTokenizer : ITokenizer
{
    IEnumerable<NativeTokenInfo> TokenizeLineEx(ITextBuffer2 buffer, int lineNumber, string line, ref int state, ISourceFile sourceFile, bool incremental);
}

public interface ISourceFile : IDisposable
{
    void RequestCompletion(EditorSession session, SourceChange trigger, CompletionCallback callback);

    void OnSnippetCharTyped(ISourceFileEditorWithSnippets editor, char ch);

    void OnCharTyped(EditorSession session, char ch, ref bool handled);

    bool HandlesCommands { get; }

    int QueryCommandStatus(EditorSession session, ExecCommandId command);

    int ExecuteCommand(EditorSession session, ExecCommandId command, uint options, IntPtr input, IntPtr output);

    void OnCaretLineChanged(EditorSession session, int line);

    NativeTokenInfo ClassifyToken(ITextBuffer2 buffer, string text);

    string[] GetCompletionWords(EditorSession session, SourceCoordinates position, int maxCount);

    SourceRange GetWordRange(EditorSession session, SourceCoordinates position);

    string GetLineIndent(EditorSession session, int line, out string trailer);

    /// <summary>
    /// newSelection must be assigned on every return; being nullable, it may be null.
    /// </summary>
    IEnumerable<TextChange> Format(EditorSession session, SourceRange range, FormatMode mode, out SourceRange? newSelection);

    SourceFileFeatures Features { get; }

    AnnotationSource Annotations { get; }

    Adornment CreateAdornment(DocumentSnapshot snapshot);

    bool CanExecuteExpansion(ExpansionCommand command, EditorSession session);

    void ExecuteExpansion(ExpansionCommand command, EditorSession session, ExpansionOptions options);

    void SaveState(EditorSession session, out object state);

    void RestoreState(EditorSession session, object state);

    bool ShowContextMenu(Point location, ThreadStart callback);

    bool AdjustSnippetSpan(ISourceFileEditorWithSnippets editor, ref TextSpan span, bool expand);

    Guid LanguageGuid { get; }

    IFileEncodingManager EncodingManager { set; }

    bool IsLoaded { get; }

    SourceTree Tree { get; }
}

/// <summary>
/// No member is zero, so default(TokenCategory) is an unnamed value; the same holds for LineKind.
/// </summary>
public enum TokenCategory
{
    Keyword = 1,
    Identifier = 2,
    Literal = 3,
    Comment = 4,
    Operator = 5,
}

public enum LineKind
{
    Code = 1,
    Comment = 2,
    Preprocessor = 3,
    Blank = 4,
    Mixed = 5,
}

public enum SymbolVisibilityScope
{
    None = 0,
    Private = 1,
    Protected = 2,
    Public = 3,
    Internal = 4,
    Global = 5,
}

/// <summary>
/// Members are distinct powers of two and can be OR-ed, but without [Flags] a combination such as
/// Macro | Function (40) prints as a bare number.
/// </summary>
internal enum TokenFlags
{
    Declaration = 1,
    Definition = 2,
    Reference = 4,
    Macro = 8,
    Type = 16,
    Function = 32,
    Variable = 64,
    None = 0,
}

public enum BraceKind
{
    None = 0,
    Opening = 1,
    Closing = 2,
}

public enum ExpansionCommand
{
    Insert = 0,
    SurroundWith = 1,
    Expand = 2,
    ListSnippets = 3,
}

/// <summary>
/// Bold | Italic is 3; Normal is the absence of both bits.
/// </summary>
[Flags]
public enum ColorFontStyle
{
    Normal = 0,
    Bold = 1,
    Italic = 2,
}

/// <summary>
/// The editor's colour indexes, value for value: Automatic and Background are the user text
/// foreground and background (0 and 1, which the system text colours share), the fixed colours
/// run from Black (2) to Cyan (17); Accent shares Maroon's value.
/// </summary>
public enum ColorRole
{
    Automatic = 0,
    SystemTextForeground = 0,
    Background = 1,
    SystemTextBackground = 1,
    SystemBackground = 1,
    Black = 2,
    White = 3,
    Maroon = 4,
    Accent = 4,
    DarkGreen = 5,
    Brown = 6,
    DarkBlue = 7,
    Purple = 8,
    Aquamarine = 9,
    LightGray = 10,
    DarkGray = 11,
    Red = 12,
    LightGreen = 13,
    Yellow = 14,
    Blue = 15,
    Magenta = 16,
    Cyan = 17,
    SelectionForeground = 18,
    SelectionBackground = 19,
    InactiveSelectionForeground = 20,
    InactiveSelectionBackground = 21,
    MarginBackground = 22,
    PlainTextForeground = 23,
    PlainTextBackground = 24,
    PaletteSize = 25,
    ForbidCustomization = 26,
}
