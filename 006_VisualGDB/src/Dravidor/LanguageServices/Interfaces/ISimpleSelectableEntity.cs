/*
 * Read-only contract pairing a bitmap icon with a text label.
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
