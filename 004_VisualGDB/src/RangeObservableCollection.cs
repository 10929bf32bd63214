/*
 * Adds and removes runs of items by working on the inner Items list directly, then raising one
 * Count change, one indexer change and one collection-change event for the whole run instead of
 * one per item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

public class RangeObservableCollection<T> : ObservableCollection<T>
{
	public void AddRange(int position, IEnumerable<T> items)
	{
		if (items == null)
			throw new ArgumentNullException("collection");

		// Materialized once, so the inserted items match the ones reported in the event, and an
		// empty sequence raises no notification at all.
		var ArrayItems = items.ToArray();
		if (ArrayItems.Length == 0)
			return;

		int CurrentPosition = position;
		foreach (var item in ArrayItems)
			Items.Insert(CurrentPosition++, item);

		OnPropertyChanged(new PropertyChangedEventArgs("Count"));
		OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
		OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, ArrayItems.ToList(), position));
	}

	public void RemoveRange(int position, int count)
	{
		// Taken before removal because the event must list the removed items. For example,
		// position 2 and count 3 captures items 2 to 4.
		var Removed = Items.Skip(position).Take(count).ToArray();
		for (int i = 0; i < count; i++)
			Items.RemoveAt(position);
		OnPropertyChanged(new PropertyChangedEventArgs("Count"));
		OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
		OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, Removed));
	}
}
