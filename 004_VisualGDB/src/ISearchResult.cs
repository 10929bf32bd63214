using System;
using MeldeTia.Text;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One result of a symbol or reference search: where it is, the quote of its line and the symbol
/// that it refers to.
/// </summary>
public interface ISearchResult
{
	Enum IconType { get; }
	IDocumentSource3 Document { get; }
	SourceCoordinates Location { get; }
	/// <summary>
	/// Null when the result has no line to quote.
	/// </summary>
	ColoredTextBlockCollection GetQuote();
	/// <summary>
	/// Null when the result refers to no symbol.
	/// </summary>
	IResultDetails Target { get; }
}
