/*
 * A language service that supplies its parser, tokenizer, colorable items, image lists, code map
 * backend and adaptive reparse settings. CreateSourceFileExtension yields a CppEditorHandler for
 * each document host. ShouldCancelParse answers for each ParseReasonWrapper value.
 * SuppressTopLevelBarChanges returns an IDisposable that callers must dispose.
 */
using System;
using Dravidor.LanguageServices.Interfaces;

internal interface ParseCanceller : IDisposable, LanguageService
{
  ParseRequestHandlerBase Parser { get; }
  SourceInfo Commenter { get; }
  ColorableItem[] ColorableItems { get; }
  ILexer GetTokenizer();
  string Name { get; }
  string FormatFilterList { get; }
  CppEditorHandler CreateSourceFileExtension(DocumentBackendHost host);
  DispatchMode DebugLogger { get; }
  bool SupportsExtendedCompletionInterfaces { get; }
  void OnWrapperAttached(CppLanguageService2 wrapper);
  ImageEnum[] ExtraImageEnumsForImageList { get; }
  bool SupportAutoBracesAroundSelection { get; }
  ImageListSource ImageListProvider { get; }
  ICodeMapBackend CodeMapBackend { get; }
  bool SupportsSecondaryParsingThread { get; }
  ReparseSettings AdaptiveReparseSettings { get; }
  bool ShouldCancelParse(ParseReasonWrapper reason);
  IDisposable SuppressTopLevelBarChanges();
}
