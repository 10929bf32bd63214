/*
 * A resettable scanner whose Scan takes debug-state and scan contexts and returns a bool. It can
 * also be paused and resumed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface ISourceScanner
{
	void Reset();
	bool Scan(DebugStateContext c, IScanContext a, DebugSessionState b);

	void Pause();

	void Resume();
}
