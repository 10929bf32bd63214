/*
 * Contract for a controller with a debug method and settings that starts, attaches to a
 * NullTerminal, detaches, enables and applies indexed options.
 */
using System.Collections.Generic;
using BSPEngine;

internal interface IDebugController
{
	ConfiguredDebugMethod DebugMethod { get; }
	void ApplyOptions(int index, DebugOption option);
	void Start();
	void Attach(NullTerminal terminal);
	bool IsAttached();
	void Enable(bool enable);
	DebugSettings2 Settings { get; }
	void Detach();
	HashSet<string> ExcludedNames { get; }
	int? Timeout { get; }
}
