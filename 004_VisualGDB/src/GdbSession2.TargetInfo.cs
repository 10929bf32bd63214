public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// What "info target" tells of the debugged program: the file its symbols come from, the
    /// process ID and the entry point address.
    /// </summary>
    public struct TargetInfo
    {
        public string symEntryPoint;
        public int nProcessID;
        public ulong nEntryPointAddr;
    }
}
