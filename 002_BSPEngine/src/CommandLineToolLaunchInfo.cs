namespace BSPEngine
{
    /// <summary>
    /// A program to start with its command line and working directory.
    /// </summary>
    public class CommandLineToolLaunchInfo
    {
        public string Command;
        public string Arguments;
        public string WorkingDirectory;
    }
}
