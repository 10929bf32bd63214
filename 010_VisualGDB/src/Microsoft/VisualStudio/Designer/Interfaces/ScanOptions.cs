using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Each value is one bit, one hex digit apart: Read 0x1, Write 0x10, Execute 0x100, Hidden 0x1000,
/// Compressed 0x10000, Archive 0x100000. There is no zero member, so an empty set has no name.
/// </summary>
public enum ScanOptions
{
	Compressed = 65536,
	Write = 16,
	Hidden = 4096,
	Read = 1,
	Execute = 256,
	Archive = 1048576,
}
