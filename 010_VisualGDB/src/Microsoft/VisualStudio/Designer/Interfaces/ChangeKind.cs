/*
 * Change kinds with explicit values 0 to 5, so default(ChangeKind) is None.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public enum ChangeKind
{
	None = 0, Added = 1, Removed = 2, Modified = 3, Renamed = 4, Moved = 5
}
