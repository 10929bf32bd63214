/*
 * Describes a language service as the editor sees it: its parser and tokenizer, comment
 * delimiters, colorable items, image lists, code map backend and parsing options. It also creates
 * a handler for each source file.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface ILanguageService : IDisposable, ILanguageHost
{
	IParser Parser { get; }
	bool ShouldCancelParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper a);
	CommentDelimiters Commenter { get; }
	ColorableItemDefinition[] ColorableItems { get; }
	/// <summary>
	/// The declared return type is only ITokenizer, so a caller that needs TokenizeLineEx must test
	/// the result for IExtendedTokenizer.
	/// </summary>
	ITokenizer GetTokenizer();
	string Name { get; }
	string FormatFilterList { get; }
	/// <summary>
	/// The suppression lasts until the returned IDisposable is disposed, so callers should scope it
	/// with using.
	/// </summary>
	IDisposable SuppressTopLevelBarChanges();
	ISourceFileHandler CreateSourceFileExtension(SourceFileInfo a);
	IDebugLogger DebugLogger { get; }
	bool SupportsExtendedCompletionInterfaces { get; }
	void OnWrapperAttached(IWrapperHost a);
	ImageEnumValue[] ExtraImageEnumsForImageList { get; }
	bool SupportAutoBracesAroundSelection { get; }
	IImageListProvider ImageListProvider { get; }
	ICodeMapBackend CodeMapBackend { get; }
	bool SupportsSecondaryParsingThread { get; }
	ReparseSettings AdaptiveReparseSettings { get; }
}
