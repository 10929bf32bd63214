/*
 * Disposable handle with a read-only IsActive flag and a Stopped event.
 */
using ZalmeZa.Building;
using System;

namespace ZalmeZa.Debugging.Tracing
{
	public interface IReplaySessionHandle : IDisposable
	{
		bool IsActive { get; }
		event EventHandler Stopped;
	}
}
