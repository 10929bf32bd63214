/// <summary>
/// A configuration header of a project's SDK that the project's configuration subsystem knows how
/// to edit (EmbeddedMemoryContext.GetConfigurationFiles): the file name it is matched to among
/// the project's headers.
/// </summary>
internal class ConfigurationFileTemplate
{
	public string TargetFileName;
}
