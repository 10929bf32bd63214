/*
 * An item that exposes display text and a WPF bitmap icon.
 */
using System.Windows.Media.Imaging;

namespace Dravidor.LanguageServices.Interfaces
{
  public interface ISimpleSelectableEntity
  {
    string Text { get; }
    BitmapImage Icon { get; }
  }
}
