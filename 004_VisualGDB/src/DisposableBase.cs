using System;

/// <summary>
/// Base of the engine's wrappers that own native objects: a derived class releases them in its
/// override of Dispose.
/// </summary>
public abstract class DisposableBase : IDisposable
{
	public virtual void Dispose()
	{
		GC.SuppressFinalize(this);
	}
}
