/*
 * Declares bit-flag enums. Each OptionFlags member is a distinct power of two, so members combine
 * with bitwise OR; DisplayFlags defines only None.
 */
using System;

[Flags]
public enum OptionFlags
{
	None = 0,
	Flag1 = 1,
	Flag2 = 2,
	Flag4 = 4,
	Flag8 = 8,
	Flag16 = 16,
	Flag32 = 32,
	Flag64 = 64,
	Flag128 = 128,
	Flag256 = 256,
	Flag512 = 512,
	Flag1024 = 1024,
	Flag30 = 1073741824
}

[Flags]
public enum DisplayFlags
{
	None = 0
}
