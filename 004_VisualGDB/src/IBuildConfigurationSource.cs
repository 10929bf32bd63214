using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

/// <summary>
/// The build configuration selected in the IDE, which picks the active configuration of each
/// application and system project of a Vitis workspace.
/// </summary>
public interface IBuildConfigurationSource
{
	bool MatchesAppConfiguration(ParsedVitisWorkspace.ParsedAppConfiguration cfg);

	bool MatchesSystemConfiguration(ParsedVitisWorkspace.ParsedSystemConfiguration cfg);
}
