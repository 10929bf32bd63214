/*
 * The four basic build operations: build, rebuild, clean and configure.
 */
namespace VisualGDB.Backend.AdvancedBuildLogs
{
    public enum SimpleBuildOperationType
    {
        Build,
        Rebuild,
        Clean,
        Configure
    }
}
