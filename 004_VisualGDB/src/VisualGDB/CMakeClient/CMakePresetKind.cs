/*
 * CMake preset kinds; ValueCount, at value 5, equals the number of kinds before it.
 */
namespace VisualGDB.CMakeClient
{
    public enum CMakePresetKind
    {
        configure,
        build,
        test,
        package,
        workflow,
        ValueCount
    }
}
