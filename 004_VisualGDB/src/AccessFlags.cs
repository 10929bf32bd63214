/*
 * Flags enum with one Enabled bit. None means no bits are set.
 */
using System;

[Flags]
public enum AccessFlags
{
	None = 0,
	Enabled = 1,
}
