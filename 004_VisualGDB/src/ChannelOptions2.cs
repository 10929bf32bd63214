/*
 * Flags enum whose Read and Write bits can be combined into a single value; None (0) means neither
 * bit is set, and Read | Write gives 3.
 */
using System;

[Flags]
public enum ChannelOptions2
{
	None = 0,
	Read = 1,
	Write = 2
}
