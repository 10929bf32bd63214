/// <summary>
/// The CMake build that a project subsystem may prepare before it runs
/// (PicoSDKSubsystem.PrepareCMakeBuild, which leaves it as it is). No part reads a member of it.
/// </summary>
internal class CMakeBuild
{
}
