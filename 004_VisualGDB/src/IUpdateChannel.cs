/*
 * Subscribe takes an update target and returns an IDisposable handle for that subscription.
 */
using System;

public interface IUpdateChannel<TModel, TSmallUpdateClass>
{
	IDisposable Subscribe(IUpdateTarget<TModel, TSmallUpdateClass> target);
}
