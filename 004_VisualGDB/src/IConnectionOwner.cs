/*
 * Disposable object that exposes a DebugConnection through a read-only property.
 */
using System;

public interface IConnectionOwner : IDisposable
{
	DebugConnection Connection { get; }
}
