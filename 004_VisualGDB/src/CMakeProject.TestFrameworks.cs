using System;
using System.IO;

/// <summary>
/// What the project tells of a target without a loaded project (the edit manager's reference
/// editor and the target nodes ask it): in its own piece of the class.
/// </summary>
internal partial class CMakeProject
{
    /// <summary>
    /// A target that a test framework package defines (its sources are under the test
    /// frameworks directory).
    /// </summary>
    public static bool IsTestFrameworkTarget(ProjectModel2.ProjectTarget target)
    {
        string directory = target?.SourceDirectory;
        if (directory == null)
            return false;
        string root = Path.GetFullPath(AppHost.TestFrameworksDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return (Path.GetFullPath(directory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.InvariantCultureIgnoreCase);
    }
}
