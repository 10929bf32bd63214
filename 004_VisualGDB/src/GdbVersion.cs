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

    /// <summary>
    /// The first two numbers of the version ("7.5.1" gives 7 and 5, "7.10.50.20160330-cvs" 7 and
    /// 10); a part that is missing or does not start with a digit counts as 0.
    /// </summary>
    public int Major => GetPart(0);

    public int Minor => GetPart(1);

    int GetPart(int index)
    {
        string[] parts = (Version ?? "").Split('.');
        if (index >= parts.Length)
            return 0;
        int value = 0;
        foreach (char c in parts[index])
        {
            if (c < '0' || c > '9')
                break;
            value = value * 10 + (c - '0');
        }
        return value;
    }

    public override string ToString()
    {
        if (!IsValid)
            return "unknown";
        return (IsLldb ? "LLDB " : "GDB ") + Version;
    }
}
