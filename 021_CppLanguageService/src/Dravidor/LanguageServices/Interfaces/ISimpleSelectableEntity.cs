/*
 * Describes a selectable item by its WPF bitmap icon and display text.
 */
using System.Windows.Media.Imaging;

namespace Dravidor.LanguageServices.Interfaces
{
    public interface ISimpleSelectableEntity
    {
        BitmapImage Icon { get; }
        string Text { get; }
    }
}
