/*
 * Result of a remote command: exit code, output lines and match flag.
 */
namespace BSPEngine
{
    public struct RemoteCommandRunResult
    {
        public int ExitCode;
        public string[] Output;
        public bool IsMatch;
    }
}
