namespace ManagedLibSSH2
{
	/// <summary>
	/// How the pseudo-terminal of a shell channel treats typed input: Raw leaves every mode at the
	/// server's default, CharacterAtTime hands each key to the remote program as it is typed.
	/// </summary>
	public enum TerminalMode
	{
		Raw,
		CharacterAtTime,
	}

	/// <summary>
	/// Whether a channel must get a pseudo-terminal: RequireAttach opens it as an interactive shell
	/// on one, NoTerminal runs the command without.
	/// </summary>
	public enum PtyAttachMode
	{
		RequireAttach,
		NoTerminal,
	}
}
