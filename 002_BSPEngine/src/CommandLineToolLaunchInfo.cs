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
        /// <summary>
        /// Variables set for the program, one NAME=value a line; none: it inherits this one's.
        /// </summary>
        public string Environment;
    }
}
