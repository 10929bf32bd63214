/// <summary>
/// Holds makefile variable names for a project's target name and binary directory, and for an
/// install target and destination directory, as public static strings.
/// </summary>
public class ProjectVariableNames
{
    public ProjectVariableNames()
    {
    }

    public static string TargetName = "TARGETNAME";
    public static string BinaryDir = "BINARYDIR";
}

public class InstallVariableNames
{
    public InstallVariableNames()
    {
    }

    public static string Target = "TARGET";
    public static string DestDir = "DESTDIR";
}
