using System;

namespace GardaTec.Terminal
{
	/// <summary>
	/// What a terminal lookup lists besides the entries of the request directory.
	/// </summary>
	[Flags]
	public enum TerminalLookupFlags
	{
		None = 0,
		SearchInPATH = 1,
		ExecutableOnly = 2,
		StripExecutableExtensionsOnWindows = 4,
		DirectoriesOnly = 8,
		ReportErrors = 16,
	}
}
