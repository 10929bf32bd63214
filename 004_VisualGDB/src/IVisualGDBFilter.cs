/*
 * Declares a value-change callback, a disposable chunk writer with flush, and a labelled
 * session-model interface.
 */
using System;

public delegate void ValueChangedHandler(string s, SwitchState c);

public interface IChunkWriter: ILifecycle, IDisposable
{
	void Flush();
	void WriteChunk(int outputWindowPane, ref string message);
}

public interface INamedItem2: InnerDebugSessionModel
{
	string Label { get; }
}
