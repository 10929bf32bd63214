using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Items must be reference types that implement ITreeItem.
/// </summary>
public interface IObservableList<TCommonBase> : IList<TCommonBase>, ICollection<TCommonBase>, IEnumerable<TCommonBase>, IEnumerable
	where TCommonBase : class, ITreeItem
{
	/// <summary>
	/// Ty may be any subtype of TCommonBase, so callers can pass a sequence of a derived type
	/// without converting it first.
	/// </summary>
	void InsertRange<Ty>(int index, IEnumerable<Ty> items) where Ty : TCommonBase;
	void AddRange<Ty>(IEnumerable<Ty> items) where Ty : TCommonBase;
	/// <summary>
	/// The sender argument is typed as the list itself, so handlers receive the list whose nodes
	/// changed.
	/// </summary>
	event ArgsEventHandler<IObservableList<TCommonBase>, NodeChangedEventArgs> Changed;
	void Sort(Comparison<TCommonBase> comparison);
}
