public class RemoteCommandOptions
{
    /// <summary>
    /// On/off switch for remote commands. It is false until set.
    /// </summary>
    public bool Enabled;

    /// <summary>
    /// Whether a path picked on the remote host is kept relative to the project where it can be.
    /// </summary>
    public bool RelativePath;
}
