/*
 * Bit flags for read and write access that can be combined.
 */
using System;

[Flags]
public enum Permissions
{
	None = 0,
	Read = 1,
	/// <summary>
	/// Read | Write yields 3, which means both flags are set.
	/// </summary>
	Write = 2
}
