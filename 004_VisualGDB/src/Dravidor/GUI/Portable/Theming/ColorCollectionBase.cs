using System.Collections.Generic;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// A themable object made of individual color settings.
	/// </summary>
	public abstract class ColorCollectionBase
	{
		public abstract IEnumerable<INotifyChanged> EnumerateItems();
	}
}
