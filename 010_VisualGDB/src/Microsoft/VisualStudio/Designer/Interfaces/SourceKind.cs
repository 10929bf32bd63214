/*
 * Owner kind reported by IStatusSource. None is 0, so it is the default value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal enum SourceKind
{
	None, File, Buffer
}
