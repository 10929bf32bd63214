using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Disposes several objects together, in the order given; null entries are skipped.
/// </summary>
public class DisposableGroup : IDisposable
{
	readonly IDisposable[] _Items;

	public DisposableGroup(IEnumerable<IDisposable> items)
	{
		// The sequence is read once here, so each object is created exactly once.
		_Items = items.Where(i => i != null).ToArray();
	}

	public void Dispose()
	{
		foreach (var item in _Items)
			item.Dispose();
	}
}
