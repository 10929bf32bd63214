namespace GardaTec.Terminal
{
	/// <summary>
	/// Why a completion popup of the command line closed.
	/// </summary>
	public enum TerminalPopupCloseReason
	{
		Undefined,
		Committed,
		Slash,
		Return,
		OutOfBoundMove,
		OutOfBoundEdit,
		Programmatic,
	}
}
