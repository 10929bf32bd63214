/*
 * Bit flags, each a distinct power of two from 1 to 2048; None is zero.
 */
using System;

[Flags]
public enum FileFlags
{
	None = 0,
	Read = 1,
	Write = 2,
	Execute = 4,
	Hidden = 8,
	Hidden2 = 16,
	Archive = 32,
	Temporary = 64,
	Compressed = 128,
	Encrypted = 256,
	Sparse = 512,
	IgnoreErrors = 1024,
	System = 2048,
}
