/// <summary>
/// What a tool reply holds: data a tool produced (RawData), or a reply read back from a saved
/// session (Init).
/// </summary>
public enum OutputStyle
{
	RawData,
	Init
}
