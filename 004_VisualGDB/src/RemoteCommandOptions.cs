public class RemoteCommandOptions
{
    /// <summary>
    /// On/off switch for remote commands. It is false until set.
    /// </summary>
    public bool Enabled;
}
