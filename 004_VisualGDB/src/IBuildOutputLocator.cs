/// <summary>
/// Marks the CMake build subsystem (EnvironmentService) as one that tells where the built program
/// is (its members are BuildSubsystemBase's GetBuildOutputPath); no file calls a member through it.
/// </summary>
internal interface IBuildOutputLocator
{
}
