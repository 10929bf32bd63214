/*
 * Bit flags for access; Read is the only nonzero flag defined.
 */
using System;

[Flags]
internal enum AccessFlags3 : int
{
	None = 0,
	Read = 1,
}
