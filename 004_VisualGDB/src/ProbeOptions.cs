/*
 * Bit flags for probing; Verbose is the only nonzero flag defined.
 */
using System;

[Flags]
public enum ProbeOptions : int
{
	None = 0,
	Verbose = 1,
}
