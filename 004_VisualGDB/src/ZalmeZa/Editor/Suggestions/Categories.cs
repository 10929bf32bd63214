/*
 * Declares a category filter button for code suggestions and the icon set registered under
 * Editor/Code Suggestions; the button's Icon is typed as Enum, so it can carry any enum value, and
 * Tag holds an arbitrary object.
 */
using Dravidor;
using ZalmeZa.GUI;
using System;
using System.Windows.Controls;

namespace ZalmeZa.Editor.Suggestions
{
    public interface ICategoryFilterButton
    {
        Enum Icon { get; }
        string Text { get; }
        char AccessKey { get; }
        bool IsChecked { get; set; }
        object Tag { get; set; }
        bool IsVisible { get; }
    }

    #region Icons

    [MeldeTia.Settings.IconEnum("Editor/Code Suggestions", 0)]
    public enum SpecialCategoryIcon
    {
        None,
        File,
        Folder,
        Bulb,
        Reference,
        Warning,
        Snippet,
        Package,
        Event,
        UpOrange,
        GreenLED,
        Filter,
        Lock
    }
#endregion
}
