/*
 * Declares the per-file language extension that a language service creates for an editor buffer.
 * It starts with initialization from a buffer change, then covers typed-character and key
 * handling, raw window message processing, line state, token lookup, suggestions, completions and
 * quick info. Auto-bracing and mode changes are selected by CommandKind. Span highlighting is also
 * part of the contract. The encoding manager can only be injected, never read back, and the
 * interface is disposable.
 */
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Bufferization.Stateless;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Policy;
using System.Threading;

public interface ISourceFile : IDisposable
{
    void Initialize(TextBuffer buffer, SourceChange change, ChangeInfo info);
    void HandleTypedChar(ISourceFileEditorWithSnippets editor, char c);
    /// <summary>
    /// handled is passed by ref so the implementation can mark the key as consumed, and callers
    /// read it after the call.
    /// </summary>
    void HandleKeyPress(TextBuffer buffer, char c, ref bool handled);
    bool SupportsSnippets { get; }
    Guid ExtensionId { get; }
    int GetCharClass(TextBuffer buffer, uint index);
    int ProcessMessage(TextBuffer buffer, uint message, uint flags, IntPtr wParam, IntPtr lParam);
    void SetLineState(TextBuffer buffer, int line);
    LexerToken FindToken(ILineContext line, string text);
    string[] GetSuggestions(TextBuffer buffer, SourceCoordinates sc, int index);
    TextSpan2 GetPosition(TextBuffer buffer, SourceCoordinates comparisonPoint);
    string GetLineText(TextBuffer buffer, int index, out string helpKeyword);
    /// <summary>
    /// nativeContext is a nullable span, so a null result reports that no native context was found.
    /// </summary>
    IEnumerable<CommentEdit> GetCompletions(TextBuffer buffer, TextSpan2 span, FormatFlags flags, out TextSpan2? nativeContext);
    lc3 Completion { get; }
    n93 Navigator { get; }
    p7 GetQuickInfo(IParseResult result);
    bool ShouldAutoBrace(CommandKind kind, TextBuffer buffer);
    void ApplyMode(CommandKind kind, TextBuffer buffer, CommandArgs args);
    void GetContext(TextBuffer buffer, out object context);
    void SetContext(TextBuffer buffer, object context);
    bool TryInvoke(Point point, ThreadStart notifyChanged);
    /// <summary>
    /// span is passed by ref, so the implementation may change the range the caller sees afterward.
    /// </summary>
    bool TryHighlightSpan(ISourceFileEditorWithSnippets editor, ref TextSpan span, bool forceUpdate);
    Guid LanguageId { get; }
    CppProjectEngine.Interfaces.IFileEncodingManager EncodingManager { set; }
    bool IsCaseSensitive { get; }
    ConfigurationEntry TokenColors { get; }
}
