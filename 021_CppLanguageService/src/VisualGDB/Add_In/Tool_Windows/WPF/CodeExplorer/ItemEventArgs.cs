using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// Names the tree node that a Code Explorer view asks its control to scroll into view
	/// (RequestScrollItemIntoView).
	/// </summary>
	public class ItemEventArgs<T> : EventArgs
	{
		public readonly T Item;

		public ItemEventArgs(T item)
		{
			Item = item;
		}
	}
}
