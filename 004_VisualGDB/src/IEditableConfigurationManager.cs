/// <summary>
/// The configurations of a project (a ConfigurationSet) that the user can add and remove in the
/// IDE's configuration manager: a new configuration starts as a copy of the one it is based on.
/// The ESP-IDF Makefile project's configurations are such a set; the others are fixed.
/// </summary>
public interface IEditableConfigurationManager : ConfigurationSet
{
	void AddConfiguration(string name, string baseName);

	void RemoveConfiguration(string name);
}
