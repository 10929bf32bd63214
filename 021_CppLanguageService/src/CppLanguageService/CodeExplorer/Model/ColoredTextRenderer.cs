using MeldeTia.Text;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Renders a reference's line of code for the Code Explorer with the referring name highlighted.
	/// </summary>
	public static class ColoredTextRenderer
	{
		public static ColoredTextBlockCollection Render(NavigableSymbol symbol, ColorScheme scheme, string prefix)
		{
			string text = symbol.GetPreview().Text ?? "";
			return ColoredTextBlockCollection.HighlightOne(text, symbol.Position.CharOffset, symbol.Length, typeof(GalleRio.IntelliSense.HighlightBrushType), (int)GalleRio.IntelliSense.HighlightBrushType.Normal, prefix);
		}
	}
}
