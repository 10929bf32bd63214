namespace BSPEngine
{
    /// <summary>
    /// A command to run on the remote host.
    /// </summary>
    public class RemoteCommand
    {
        public string Command;
        public string Arguments;
        public string WorkingDirectory;
        public RemoteCommandFlags Flags;
    }
}
