/*
 * Three-state mode; Enabled is zero, so it is the default value.
 */
namespace BSPEngine
{
    public enum ProgramMode
    {
        Enabled = 0,

        Disabled,
        
        Auto
    }
}
