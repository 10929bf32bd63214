/*
 * Three editor factories that differ only in the pane they build. Each passes the site's service
 * provider to its pane, and the log view factory also passes the package object.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

[Guid("50D89AF9-8EEA-4202-A379-E50807311FBE")]
internal class SettingsEditorFactory : EditorFactoryBase
{
	public SettingsEditorFactory(VisualGDB.VSPackage.VisualGDBPackageCommon Package)
		: base(Package)
	{ }

	protected override WindowPane CreateWindowPane2(ServiceProvider ServiceProvider)
	{
        // Returns a real-time watch editor pane.
        return new RealTimeWatchEditor(ServiceProvider);
    }
}

/// <summary>
/// Builds a profiler report pane.
/// </summary>
[Guid("30DAF4AF-1937-4BF8-84B1-DC3DF2B55422")]
public class PaneEditorFactory : EditorFactoryBase
{
	public PaneEditorFactory(VisualGDB.VSPackage.VisualGDBPackageCommon Package)
		: base(Package)
	{ }

	protected override WindowPane CreateWindowPane2(ServiceProvider ServiceProvider)
	{
		return new ProfilerReportPane(ServiceProvider);
	}
}

/// <summary>
/// Builds a test set editor pane.
/// </summary>
[Guid("7B7135F9-402D-47D0-A3F6-9F5B58DE655F")]
public class LogViewEditorFactory : EditorFactoryBase
{
    public LogViewEditorFactory(VisualGDB.VSPackage.VisualGDBPackageCommon Package)
        : base(Package)
    { }

    protected override WindowPane CreateWindowPane2(ServiceProvider ServiceProvider)
    {
        return new TestSetEditorPane(ServiceProvider, packageCommon);
    }
}
