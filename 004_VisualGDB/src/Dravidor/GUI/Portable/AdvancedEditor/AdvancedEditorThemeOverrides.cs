using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// Colours that one editor uses instead of its theme's; a null brush keeps the theme's colour.
    /// </summary>
    public struct AdvancedEditorThemeOverrides
    {
        public Brush TextHighlight;
    }
}
