/*
 * Declares code annotation interfaces: a link flag for hiding its highlight, and annotation
 * elements that show a glyph or text.
 */
using Dravidor;
using System.Windows;

namespace ZalmeZa.Editor.Interfaces
{
	public interface IClickableCodeAnnotationLinkWithHighlightHiding
	{
		bool HideHighlight { get; }
	}
	public interface IGlyphAnnotationElement : IUniversalCodeAnnotationElement
	{
		object Glyph { get; }
	}

	public interface ITextBasedCodeAnnotationElement : IUniversalCodeAnnotationElement
	{
		string Text { get; }
	}
}
