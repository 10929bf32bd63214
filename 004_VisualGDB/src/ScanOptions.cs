/*
 * Bit flags: None is 0 and the default value, and Recursive | IncludeHidden yields 3.
 */
using System;

[Flags]
public enum ScanOptions
{
	None = 0,
	Recursive = 1,
	IncludeHidden = 2,
}
