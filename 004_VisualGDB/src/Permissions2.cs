/*
 * Serializable bit flags. Read and Write combine to 3 when both are granted.
 */
using System;

[Serializable]
[Flags]
public enum Permissions2
{
	None = 0,
	Read = 1,
	Write = 2,
}
