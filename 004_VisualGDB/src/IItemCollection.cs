/*
 * Internal, read-only, indexed collection of LineModel.CollectionItem that can be enumerated both
 * generically and non-generically.
 */
using System.Collections;
using System.Collections.Generic;

internal interface IItemCollection : IEnumerable<LineModel.CollectionItem>, IEnumerable
{
	int Count { get; }
	LineModel.CollectionItem this[int index] { get; }
}
