/*
 * Bit flags for read and write access; ReadWrite equals Read | Write.
 */
using System;

[Flags]
public enum PermissionFlags2
{
	None = 0,
	Read = 1,
	Write = 2,
	ReadWrite = 3,
}
