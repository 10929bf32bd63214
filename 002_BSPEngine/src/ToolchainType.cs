/*
 * Toolchain kinds; Unknown is zero, the default for uninitialized values.
 */
namespace BSPEngine
{
    public enum ToolchainType
    {
        Unknown,

        Embedded,
        Windows,
        Linux,
        AndroidApp,
        AndroidTool,
        Custom
    }
}
