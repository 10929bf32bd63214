/*
 * View contracts for grouped property editing: a group has a title, an expansion state and
 * filtered properties, and each property exposes a header, tooltip, value, check state and
 * suggestions. An enum picks the editor kind.
 */
using System;
using VisualGDBExtensibility;
using VisualGDB.GUI.Portable;
using Suggestion = BSPEngine.PropertyEntry.Enumerated.Suggestion;

namespace VisualGDB.GUI.Portable.Embedded
{
    public interface IPropertyGroupWrapper
    {
        string Title { get; }
        bool IsExpanded { get; set; }
        bool HasTitle { get; }

        IPropertyWrapper[] FilteredProperties { get; }
    }

    public interface IPropertyWrapper
    {
        string Header { get; }
        string Tooltip { get; }
        string Value { get; set; }
        bool IsChecked { get; set; }

        Suggestion SelectedItem { get; set; }
        Suggestion[] Suggestions { get; }
        bool IsComboBoxEditable { get; }
    }

    /// <summary>
    /// Text is the zero default; the three Enumerated modes differ in combo editability or use a
    /// list box.
    /// </summary>
    public enum PropertyEntrySelectorMode {
        Text,
        Boolean,
        Integral,
        EnumeratedComboWithEdit,
        EnumeratedComboWithNoEdit,
        EnumeratedListBox,
    }
}
