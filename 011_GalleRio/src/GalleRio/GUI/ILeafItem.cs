/*
 * Declares an observable list entry with an image index, display text and an opaque tag.
 */
using System.ComponentModel;

namespace GalleRio.GUI
{
	public interface ILeafItem : INotifyPropertyChanged
	{
		int ImageIndex { get; }
		string Text { get; }
		object Tag { get; }
	}
}
