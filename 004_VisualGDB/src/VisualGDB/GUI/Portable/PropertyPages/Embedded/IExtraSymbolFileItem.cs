/*
 * Declares an extra symbol file entry with an editable path, three flags, read-only display text
 * and a references marker, and it raises property change notifications.
 */
using System.ComponentModel;

namespace VisualGDB.GUI.Portable.PropertyPages.Embedded
{
    public interface IExtraSymbolFileItem : INotifyPropertyChanged
    {
        string Path { get; set; }
        bool Program { get; set; }
        bool LoadSymbols { get; set; }
        bool ShowInLiveWatch { get; set; }

        string Text { get; }
        bool IsReferencesItem { get; }
    }
}
