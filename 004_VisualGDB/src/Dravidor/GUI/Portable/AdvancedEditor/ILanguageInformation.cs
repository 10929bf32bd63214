using ZalmeZa.Editor.Coordinates;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Maps positions of the document's text to the lines and elements its view shows.
	/// </summary>
	public interface ILanguageInformation
	{
		/// <summary>
		/// The line, element and offset in it that show the given text position; the line is null
		/// when no shown line holds it.
		/// </summary>
		CharPosition TranslateCoordinatesToLanguageCoordinates(SourceCoordinates coordinates);
	}
}
