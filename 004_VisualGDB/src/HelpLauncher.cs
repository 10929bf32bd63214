using System.Diagnostics;

/// <summary>
/// Opens the online help page of a topic in the browser.
/// </summary>
public static class HelpLauncher
{
	public enum HelpTopic
	{
		SoftwareTracing,
	}

	const string HelpBase = "https://docs.example/documentation/";

	public static void ShowHelp(HelpTopic topic)
	{
		Process.Start(HelpBase + topic.ToString().ToLowerInvariant());
	}
}
