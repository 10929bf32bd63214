/// <summary>
/// The settings that a build-system helper (IToolchainValidator.CreateDefinition) keeps for the
/// whole project, beside the per-configuration flags; each build system has its own kind (CMake:
/// CMakeSettingsData).
/// </summary>
public class GlobalFlagsSettings
{
}
