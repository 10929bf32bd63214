/*
 * Disposable, buildable line provider with a label, cancel attempt and completion event.
 */
using System;

public interface ITargetEventSource : IBuildable, ILineProvider, IDisposable
{
	event Action Completed;
	bool TryCancel();
	string Label { get; }
}
