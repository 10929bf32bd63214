/// <summary>
/// The part of a configuration that a CMake preset can override: the project, build or debug
/// settings.
/// </summary>
public enum ConfigurationSection
{
    Project,
    Build,
    Debug,
}
