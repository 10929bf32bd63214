using ZalmeZa.Parsing.SemanticOutline;

namespace ObroVex.Settings
{
	/// <summary>
	/// The user's preferences of the AI editing sessions, kept in the IDE's preference store
	/// (AIEngine.Preferences): how the primary scope is quoted, whether the scope popup opens
	/// when a session starts, and whether well-known files (the system's headers) are left out
	/// of the symbols that the AI is shown.
	/// </summary>
	public class AIEditingPreferences
	{
		public FullQuotingModeParameters PrimaryScopeParameters;
		public bool ShowScopePopupWhenStartingSession;
		public bool SkipWellKnownFiles;
	}
}
