/// <summary>
/// Which stream of the XSCT console a session line belongs to: what was typed (or sent for the
/// program), what XSCT printed, or what it printed as an error.
/// </summary>
public enum XsctLineType
{
	Command,
	Output,
	Error,
}
