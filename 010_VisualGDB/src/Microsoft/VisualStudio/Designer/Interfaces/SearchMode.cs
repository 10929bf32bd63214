using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Whole (3) numerically equals Backward | Wrap. With no [Flags], these are single modes, not
/// combinable bits.
/// </summary>
public enum SearchMode
{
	Forward = 0,
	Backward = 1,
	Wrap = 2,
	Whole = 3,
}
