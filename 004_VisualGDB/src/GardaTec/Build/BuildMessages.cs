/*
 * Preference classes, with defaults, for the build message list (visible severities, error
 * priority, entity names, view choices) and for log colourising.
 */
namespace GardaTec.Build
{
	[ClassLabel("Build/Build Messages")]
	public class BuildMessageViewPreferences
	{
		public bool ShowErrors = true;
		public bool ShowWarnings = true;
		public bool ShowNotes = true;
		public bool PrioritizeErrors = true;
		public bool ShowEntityNames = false;
		public string SelectedView;
		public string ErrorViewMode;
	}

	[ClassLabel("Build/Build Log")]
	public class BuildMessageLogPreferences
	{
		public bool ColorizeLog = true;
	}
}
