/*
 * Disposable node processor built on BuildSubsystemBase, with an IsActive flag.
 */
using System;

internal interface IWatchSession : BuildSubsystemBase, INodeProcessor, IDisposable
{
	bool IsActive { get; }
}
