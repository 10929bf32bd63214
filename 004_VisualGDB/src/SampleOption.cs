/// <summary>
/// How the NRFConnect project wizard brings a sample into a new project.
/// </summary>
public enum SampleOption
{
	/// <summary>
	/// No sample: the project is imported or starts without sources.
	/// </summary>
	None,
	/// <summary>
	/// The sample's folder is copied into the project directory.
	/// </summary>
	SimpleCopy,
}
