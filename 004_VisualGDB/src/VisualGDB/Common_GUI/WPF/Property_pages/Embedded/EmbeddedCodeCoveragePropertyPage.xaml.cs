namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// The code coverage page of an embedded debug session: the Linux session's page
	/// (CodeCoverageSettingsPage), which edits EmbeddedDebugSubsystemSettings.CodeCoverage as well.
	/// </summary>
	static class EmbeddedCodeCoveragePropertyPage
	{
		internal class Stub : Debug.CodeCoverageSettingsPage.Stub
		{
		}
	}
}
