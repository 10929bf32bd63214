using System.Windows;

namespace VisualGDB.Common
{
    /// <summary>
    /// A property page as its host shows it: the WPF element of the page.
    /// </summary>
    public interface IPropertyPageController
    {
        UIElement WPFControl { get; }
    }
}
