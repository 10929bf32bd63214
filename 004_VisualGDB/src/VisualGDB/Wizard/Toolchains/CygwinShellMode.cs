/*
 * Selects how a Cygwin shell is run: directly, through Bash, or through interactive Bash.
 */
namespace VisualGDB.Wizard.Toolchains
{
    public enum CygwinShellMode
    {
        Direct,
        Bash,
        InteractiveBash
    }
}
