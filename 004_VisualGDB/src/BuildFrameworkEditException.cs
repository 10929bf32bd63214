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

/// <summary>
/// What a project editor says about a build file before one of its statements is edited
/// (CreateFileHandle): b is set when the file belongs to the build framework (an SDK's or a BSP's
/// own CMake files), which is not edited; the default value lets every file be edited.
/// </summary>
public struct BuildStatement
{
	public bool b;

	/// <summary>
	/// Called before the statements of the file are changed: refuses a file of the build
	/// framework.
	/// </summary>
	public void Prepare(string file)
	{
		if (b)
			throw new BuildFrameworkEditException(this, file);
	}
}
