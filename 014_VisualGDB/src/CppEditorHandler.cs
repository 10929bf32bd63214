/*
 * An editor extension for one document, which takes callbacks for edits and typed characters and
 * answers queries on indentation, tokens, words, spans, snippets, tooltips, completion and brace
 * matching. ParseCanceller.CreateSourceFileExtension creates one for each DocumentBackendHost. It
 * extends IDisposable, so whoever creates it must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

public interface CppEditorHandler : IDisposable
{
  void OnEditStart(ParseContext context, ParseContext3 parseContext, ChangeRange range);
  void OnCharTyped(ISourceFileEditorWithSnippets editor, char ch);
  /// <summary>
  /// handled is passed by reference, so the implementation can change the caller's flag.
  /// </summary>
  void OnBeforeChar(ParseContext context, char ch, ref bool handled);
  bool IsActive { get; }
  int GetIndent(ParseContext context, PositionInfo position);
  int GetAutoIndent(ParseContext context, PositionInfo position, uint flags, IntPtr first, IntPtr second);
  void SetIndent(ParseContext context, int indent);
  LexicalToken GetTokenInfo(TextSourceBase source, string text);
  string[] GetSnippets(ParseContext context, SourceCoordinates position, int count);
  SourceRange GetSpan(ParseContext context, SourceCoordinates position);
  /// <summary>
  /// prefix is an out parameter, so every implementation must assign it before returning.
  /// </summary>
  string GetWordAt(ParseContext context, int offset, out string prefix);
  /// <summary>
  /// matchedRange must always be assigned, and because it is nullable it may be null.
  /// </summary>
  IEnumerable<ExtractedEdit> FindMatches(ParseContext context, SourceRange range, ParseMode mode, out SourceRange? matchedRange);
  IMarkerHost Tokens { get; }
  TrackingOption Status { get; }
  TooltipResult GetDataTip(TooltipRequest request);
  bool CanComplete(CaretPosition caret, ParseContext context);
  void Complete(CaretPosition caret, ParseContext context, SnippetParams parameters);
  /// <summary>
  /// tag is an out parameter and must be assigned even when no tag was set.
  /// </summary>
  void GetTag(ParseContext context, out object tag);
  void SetTag(ParseContext context, object tag);
  bool HitTest(Point point, ThreadStart callback);
  bool GetBraceSpan(ISourceFileEditorWithSnippets editor, ref TextSpan span, bool extend);
  Guid Id { get; }
  /// <summary>
  /// This property is write-only, so callers cannot read back the manager they assigned.
  /// </summary>
  IFileEncodingManager FileEncoding { set; }
  bool HasErrors { get; }
  DocumentInfo Document { get; }
}
