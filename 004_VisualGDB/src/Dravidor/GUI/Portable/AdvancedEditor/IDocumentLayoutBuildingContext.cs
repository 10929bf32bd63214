using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// One layout pass over the whole document, as element sources see it when the pass begins.
	/// </summary>
	public interface IDocumentLayoutBuildingContext
	{
		int AutoScrollDelta { get; }
		bool WrapLines { get; }
		bool HasLineLinkedOverlay { get; }

		CopyRange SelectionRange { get; }
		AdvancedEditorTheme Theme { get; }
		AdvancedEditorThemeOverrides ThemeOverrides { get; }
		TextEditorBase View { get; }

		/// <summary>
		/// The brush the editor paints a token type with; null when it has none.
		/// </summary>
		Brush TryGetBrushForTokenType(IColorMappable tokenType);
	}
}
