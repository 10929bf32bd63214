using System.Diagnostics;

/// <summary>
/// The help articles that messages and dialogs point the user to. Each opens in the browser as a
/// knowledge-base page, the same way the other problem links of the program do.
/// </summary>
public static class HelpTopics
{
	const string KnowledgeBaseUrl = "http://support.example/KB/?ProblemID=";

	public enum HelpTopic
	{
		BreakIn,
		CMakeMultiplatform,
		CustomTargetSchema,
		Esp32ArduinoComponent,
		LinuxDebugger,
		LinuxLibrariesDiagnosing,
		LinuxSymbolsLoad,
		MbedPython,
		OldCMake,
		PicoSdkPatching,
		RunAs,
		SoftwareTracing,
	}

	public static void OpenHelpTopic(HelpTopic topic)
	{
		Process.Start(KnowledgeBaseUrl + topic);
	}
}
