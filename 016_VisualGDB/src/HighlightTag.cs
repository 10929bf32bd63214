/*
 * Defines the editor marker style for refactoring suggestions and the tag that refers to it by
 * name; the style picks its background from the current theme.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Dravidor.GUI.Portable;

[Export(typeof(EditorFormatDefinition))]
[Name(TagName)]
[UserVisible(true)]
class RefactorTagFormat : MarkerFormatDefinition
{
	public const string TagName = "Dravidor/RefactorTag";
	public RefactorTagFormat()
	{
		bool useDarkColors = false;
		try
		{
			// The text brush brightness is its mean channel value over 255, and above one half
			// means light text, hence a dark theme, e.g. (200, 200, 200) gives about 0.78. Any
			// exception leaves the light colors.
			if ((Application.Current.TryFindResource(Dravidor.GUI.Portable.CommonThemeKeys.Control.TextBrushKey) as SolidColorBrush)?.Color is Color textColor &&
			((1.0 * textColor.R + textColor.G + textColor.B) / (0xff * 3) > 0.5))
				useDarkColors = true;

		}
		catch
		{
		}

		if (useDarkColors)
		{
			Border = new Pen(new SolidColorBrush(Colors.DarkGray), 2) { DashStyle = DashStyles.Dot };
			BackgroundColor = Color.FromArgb(255, 51, 51, 51);
		}
		else
		{
			BackgroundColor = Color.FromArgb(255, 244, 244, 244);
			Border = new Pen(new SolidColorBrush(Colors.DarkGray), 2) { DashStyle = DashStyles.Dot };
		}
		DisplayName = "Refactoring Suggestion";
		ZOrder = 10;
	}
}

class RefactorTag : TextMarkerTag
{
	public RefactorTag() : base(RefactorTagFormat.TagName)
	{
	}
}
