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
    ParseResult CreateParser(IParseRequest request, bool background);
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

public interface ITextBuffer2
{
    object Content { get; }

    string GetText();

    int LineCount { get; }

    int GetLineLength(int line);

    string GetRangeText(SourceRange range);
}

public interface ISourceFile : IDisposable
{
    void RequestCompletion(EditorSession session, CompletionTrigger trigger, CompletionCallback callback);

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
/// Several names share a value (Black/Automatic 0, White/Background 1, Maroon/Accent 2,
/// SystemTextBackground/SystemBackground 17); ToString and Enum.GetName may return either name for
/// such a value.
/// </summary>
public enum ColorRole
{
    Black = 0,
    Automatic = 0,
    White = 1,
    Background = 1,
    Maroon = 2,
    Accent = 2,
    DarkGreen = 3,
    Brown = 4,
    DarkBlue = 5,
    Purple = 6,
    Aquamarine = 7,
    LightGray = 8,
    DarkGray = 9,
    Blue = 10,
    LightGreen = 11,
    Red = 12,
    Cyan = 13,
    Magenta = 14,
    Yellow = 15,
    SystemTextForeground = 16,
    SystemTextBackground = 17,
    SystemBackground = 17,
    SelectionForeground = 18,
    SelectionBackground = 19,
    InactiveSelectionForeground = 20,
    InactiveSelectionBackground = 21,
    MarginBackground = 22,
    PlainTextForeground = 23,
    PlainTextBackground = 24,
    /// <summary>
    /// Equals the count of distinct values 0 through 24 above it.
    /// </summary>
    PaletteSize = 25,
    ForbidCustomization = 26,
}
