/// <summary>
/// The settings that the IDE keeps for the open solution.
/// </summary>
public interface ISolutionSettings
{
	/// <summary>
	/// The folder beside the solution that holds its per-solution files (such as exported
	/// tracepoint sets).
	/// </summary>
	string SolutionConfigurationFolder { get; }
}
