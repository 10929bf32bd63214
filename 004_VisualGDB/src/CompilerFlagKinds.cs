using System;

/// <summary>
/// Which of a toolchain's own compiler flags are asked for: its --sysroot and its common flags.
/// </summary>
[Flags]
public enum CompilerFlagKinds
{
	None = 0,
	Sysroot = 1,
	CommonFlags = 2,
	All = Sysroot | CommonFlags,
}
