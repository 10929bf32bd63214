/*
 * Groups small helpers for project targets: a test subsystem that pairs a target with a test mode,
 * a string-list state record, a default-host check and an empty type.
 */
using System.Collections.Generic;
using System.Windows.Forms;

internal class TestSubsystem : IIdentifiable
{
    public readonly ProjectModel2.ProjectTarget Project;
    public readonly TestMode Mode;

    public string UniqueID
    {
        // The ID is the project's own ID plus ":$tests", so project "P1" gives "P1:$tests".
        get { return Project.UniqueID + ":$tests"; }
    }

    public TestSubsystem(ProjectModel2.ProjectTarget project, TestMode mode)
    {
        Project = project;
        Mode = mode;
    }

    public enum TestMode
    {
        None,
        Basic,
        Full,
        Debug,
        Custom,
    }
}

internal class StringListSettings : ProjectStateData
{
	public string[] Entries;
	public HashSet<string> UniqueEntries;
}

internal static class HostStateExtensions
{
    public static bool IsDefaultMode(this ProjectModel2.ProjectTarget target)
    {
        // A State that is null or not a HostState makes the null-conditional yield null, which
        // never equals Default, so the result is false.
        return (target.State as HostState)?.Kind == HostState.HostStateKind.Default;
    }
}

internal class PlaceholderType
{
}
