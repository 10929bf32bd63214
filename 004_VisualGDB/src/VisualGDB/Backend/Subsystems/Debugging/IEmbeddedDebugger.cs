/*
 * Bitness choices for the debugged executable, and live watch view modes: all globals, chosen
 * variables or custom.
 */
namespace VisualGDB.Backend.Subsystems.Debugging
{
    public enum AppProcessExecutableType
    {
        AutoDetect,
        Default,
        Explicit32Bit,
        Explicit64Bit,
    }

    public enum LiveWatchViewMode
    {
        AllGlobals,
        SpecificVariables,
        Custom,
    }
}
