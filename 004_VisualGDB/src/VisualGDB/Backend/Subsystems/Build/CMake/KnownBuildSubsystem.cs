/*
 * Build tool choices for CMake builds, with Default and Other options.
 */
namespace VisualGDB.Backend.Subsystems.Build.CMake
{
    public enum KnownBuildSubsystem
    {
        Default,
        UnixMake,
        MinGWMake,
        Ninja,
        Other
    }
}
