// Host stand-in: the host program's theme key table (the IDE's own brush keys for the program's
// controls). This host keeps the provider that the package registers; the controls keep their
// default keys.
public static class ThemeKeys
{
	public static ThemeKeyProviderBase Provider { get; private set; }
	public static int HostYear { get; private set; }

	public static void Register(ThemeKeyProviderBase provider, int hostYear)
	{
		Provider = provider;
		HostYear = hostYear;
	}
}
