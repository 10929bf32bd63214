/// <summary>
/// The debugger version that a session detected: GDB's version string, or LLDB's three version
/// numbers.
/// </summary>
public struct GdbVersion
{
    public readonly string Version;
    public readonly bool IsLldb;

    public GdbVersion(string version, bool isLldb)
    {
        Version = version;
        IsLldb = isLldb;
    }

    public GdbVersion(int major, int minor, int build, bool isLldb)
        : this(string.Format("{0}.{1}.{2}", major, minor, build), isLldb)
    {
    }

    public bool IsValid
    {
        get { return Version != null; }
    }

    public override string ToString()
    {
        if (!IsValid)
            return "unknown";
        return (IsLldb ? "LLDB " : "GDB ") + Version;
    }
}
