/// <summary>
/// One configuration of the solution open in the IDE (SolutionInfoSource.FindConfiguration).
/// </summary>
public interface SolutionConfigItem
{
	ConfigurationIdentifier Key { get; }

	/// <summary>
	/// Deletes the configuration from the solution.
	/// </summary>
	void Remove2();

	/// <summary>
	/// Makes the configuration the solution's active one.
	/// </summary>
	void Activate2();
}
