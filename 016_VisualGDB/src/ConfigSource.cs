/// <summary>
/// The references of a project configuration as the IDE's project wrapper gives them
/// (AddIn.ProjectConfigurationAccessor.References, which has none); no file reads a member of it,
/// so it declares none.
/// </summary>
public interface ConfigSource
{
}
