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
        ResolveIncludeDirectories
    }
}
