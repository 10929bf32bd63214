using System;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	/// <summary>
	/// Asks for the checked state of the given items to be flipped (the Space key on a list).
	/// </summary>
	public class ToggleItemsCheckedEventArgs<T> : EventArgs
	{
		public readonly T[] Items;

		public ToggleItemsCheckedEventArgs(T[] items)
		{
			Items = items;
		}
	}
}
