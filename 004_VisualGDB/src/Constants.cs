using System;

/// <summary>
/// Flags of one log message: its severity, the category it belongs to, and whether the log's
/// relative time starts again from it. Default (no flag) is an ordinary message.
/// </summary>
[Flags]
public enum Constants
{
	Default = 0,
	ResetRelativeTime = 1,
	Error = 2,
	Warning = 4,
	Info = 8,
	Minor = 16,
	Debug = 32,
	VerboseCategory = 64,
	CMakeCategory = 128,
}
