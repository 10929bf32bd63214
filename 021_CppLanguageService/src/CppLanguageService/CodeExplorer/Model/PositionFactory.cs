using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	public static class PositionFactory
	{
		/// <summary>
		/// The position of the start of a 1-based line of the text, kept within the text's lines.
		/// </summary>
		public static SourceCoordinates Create(DocumentText text, int oneBasedLine)
		{
			int line = oneBasedLine - 1;
			if (line >= text.LineCount)
				line = text.LineCount - 1;
			if (line < 0)
				line = 0;
			return new SourceCoordinates(line, 0);
		}
	}
}
