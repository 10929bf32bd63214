/*
 * Pairs a clickable code annotation link with a flag telling whether to highlight it.
 */
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.WPF.AttachedProperties;
using ZalmeZa.Editor.Interfaces;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    public interface IClickableLinkWrapper
    {
        IClickableCodeAnnotationLink Link { get; }
        bool HighlightLink { get; }
    }
}
