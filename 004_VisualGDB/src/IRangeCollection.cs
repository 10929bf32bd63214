using System;
using System.Collections.Generic;

/// <summary>
/// Ordered list of items that supports bulk insertion and removal by index, so a whole run changes
/// in one call.
/// </summary>
public interface IRangeCollection<Ty> : IEnumerable<Ty>
{
	/// <summary>
	/// Number of items in the list
	/// </summary>
	int Count { get; }

	/// <summary>
	/// Retrieves the item from the list by its index
	/// </summary>
	/// <param name="index"></param>
	/// <returns></returns>
	Ty this[int index] { get; }

	/// <summary>
	/// Inserts new items at the specified index
	/// </summary>
	/// <param name="index"></param>
	/// <param name="additionalItems"></param>
	void InsertRange(int index, IEnumerable<Ty> additionalItems);

	/// <summary>
	/// Deletes the specified number of items
	/// </summary>
	/// <param name="index">Index of the first item to delete</param>
	/// <param name="count">Number of items to remove in a row</param>
	void RemoveRange(int index, int count);

	/// <summary>
	/// Only items of the derived type ChildTy can be added, so every node added stays assignable to
	/// Ty.
	/// </summary>
	void AddChildren<ChildTy>(HashSet<ChildTy> nodes) where ChildTy : Ty;
}
