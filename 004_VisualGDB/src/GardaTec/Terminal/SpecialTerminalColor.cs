/*
 * Special terminal color roles; None is 0, so an unset field holds it.
 */
using System.Runtime.Remoting;

namespace GardaTec.Terminal
{
	public enum SpecialTerminalColor
	{
		None,
		SuccessfulCommand,
		FailedCommand,
		HighlightedMessage,
		SearchMatch
	}
}
