/*
 * Flags where ReadAlias repeats Read's value 1, and ReadWrite equals Read|Write, 3.
 */
using System;

[Flags]
public enum BuildFlags
{
	Read = 1,
	ReadAlias = 1,
	Write = 2,
	ReadWrite = 3,
}
