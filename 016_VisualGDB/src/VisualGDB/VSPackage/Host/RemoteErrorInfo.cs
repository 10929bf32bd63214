// Host stand-in: the host program's error-info channel of out-of-process components. This host
// has none; Init only records that the package asked for it.
public static class RemoteErrorInfo
{
	public static bool Initialized { get; private set; }

	public static void Init()
	{
		Initialized = true;
	}
}
