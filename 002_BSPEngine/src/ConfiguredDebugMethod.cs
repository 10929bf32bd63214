namespace BSPEngine
{
    /// <summary>
    /// The debug method that a project uses, with the settings the project chose for it.
    /// </summary>
    public class ConfiguredDebugMethod
    {
    }
}
