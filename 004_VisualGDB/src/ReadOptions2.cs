/*
 * Flags enum with Strict (1) and Lenient (2) bits; None is zero.
 */
using System;

[Flags]
[Schema]
public enum ReadOptions2
{
	None = 0,
	Strict = 1,
	Lenient = 2
}
