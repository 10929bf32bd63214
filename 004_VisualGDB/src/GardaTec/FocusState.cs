namespace GardaTec
{
	/// <summary>
	/// Whether a hosted tool window has just been shown or activated (Focused) or was hidden
	/// (Unfocused).
	/// </summary>
	public enum FocusState
	{
		Unfocused,
		Focused,
	}
}
