/// <summary>
/// Empty subclass of the request event args, adding no members.
/// </summary>
public class ExtendedRequestEventArgs : RequestEventArgs
{
	public ExtendedRequestEventArgs()
	{
	}
}
