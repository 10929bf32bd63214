/*
 * Event argument types for collection changes. One is a replace event nested under an abstract
 * base. The other carries items with an index and keeps only whether the action was Reset.
 */
using System;
using CollectionAction = System.Collections.Specialized.NotifyCollectionChangedAction;

public abstract class ItemsEventArgs<TElement> : EventArgs
{
	protected ItemsEventArgs()
	{

	}

	public class ItemsReplacedEventArgs : ItemsEventArgs<TElement>
	{
		public readonly TElement[] OldItems;
		public readonly TElement[] NewItems;
		public ItemsReplacedEventArgs(TElement[] oldItems, TElement[] newItems)
		{
			this.OldItems = oldItems;
			this.NewItems = newItems;
		}
	}
}

public class IndexedEventArgs<TElement> : EventArgs
{
	public readonly TElement[] Items;
	public readonly int Index;
	public readonly bool IsReset;
	public IndexedEventArgs(TElement[] items, int index, CollectionAction action)
	{
		Items = items;
		Index = index;
		IsReset = action == CollectionAction.Reset;
	}
}
