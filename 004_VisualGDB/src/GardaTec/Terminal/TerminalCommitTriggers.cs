using System;

namespace GardaTec.Terminal
{
	/// <summary>
	/// Characters that, besides Tab, commit the selected completion.
	/// </summary>
	[Flags]
	public enum TerminalCommitTriggers
	{
		None = 0,
		Slash = 1,
	}
}
