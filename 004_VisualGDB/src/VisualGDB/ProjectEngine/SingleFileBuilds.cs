/*
 * Single-file build modes and the build kinds for virtual projects.
 */
namespace VisualGDB.ProjectEngine
{
    public enum SingleFileBuildMode
    {
        Compile,
        Preprocess,
        Assemble,
    }

    public enum VirtualProjectBuildType
    {
        Build,
        Rebuild,
        Clean
    }
}
