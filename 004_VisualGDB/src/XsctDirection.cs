/// <summary>
/// Whether a line of an XSCT session went to the tool or came from it.
/// </summary>
public enum XsctDirection
{
	Sent,
	Received,
}
