using ZalmeZa.Commands;

namespace VisualGDB.MSBuild
{
    public enum MSBuildActionType
    {
        /// <summary>
        /// The first member is zero, so a default-initialized field reads as
        /// OutputMemoryUtilization, not as Other.
        /// </summary>
        OutputMemoryUtilization,
        Other,
        UpdateDependencyDatabase,
        ResolveIncludeDirectories,
        /// <summary>
        /// What the MSBuild tasks of part 013 do with a BuildHelper: a tool run of the build
        /// (its output goes to the build log), IntelliSense command lines and coverage data,
        /// post-build steps, the file records of a remote build, and a task of no particular kind.
        /// </summary>
        Build,
        TrackSourceFiles,
        Normal,
        PrepareRemoteBuild,
        Default
    }
}
