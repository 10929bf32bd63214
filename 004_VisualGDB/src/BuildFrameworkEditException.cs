using System;
using MeldeTia.Tools;

/// <summary>
/// Carries the statement and the name of the file that refused the edit.
/// </summary>
public class BuildFrameworkEditException : Exception
{
    public readonly BuildStatement Statement;
    public readonly string ContainerName;

    public BuildFrameworkEditException(BuildStatement statement, string file) : base("Cannot edit statements in " + file + " because it is a part of the build framework")
    {
        Statement = statement;
        this.ContainerName = file;
    }
}
