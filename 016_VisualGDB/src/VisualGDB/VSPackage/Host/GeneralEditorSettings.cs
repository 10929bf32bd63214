// Host stand-in: the IDE's general editor settings that the quick info provider asks before it
// parses on hover (DebugIntegration.GetGeneralSettings). This host has no switch that turns the
// parsing on hover off, so it stays on.
internal class GeneralEditorSettings
{
	public bool AggressiveParsingDisabled { get; set; }

	public bool IsAggressiveParsingDisabled() => AggressiveParsingDisabled;
}
