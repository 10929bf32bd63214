namespace ZalmeZa.Commands
{
    /// <summary>
    /// An environment whose %NAME% references have already been expanded for the machine that runs
    /// the command (see CommandRunner2.ExpandEnvironment).
    /// </summary>
    public class ExpandedEnvironment : ModifiedEnvirionment
    {
    }
}
