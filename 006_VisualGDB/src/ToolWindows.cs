/*
 * Declares five tool windows, each tagged with a fixed Guid. Four override CreateWindowPane to
 * build their pane, passing the owning package to the output and graph panes; CsvGraphExportPane
 * instead derives from GenericToolWindowBase over an InteractiveGraphViewerControl and hands the
 * .csv extension to that base.
 */
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.VSPackage;

[Guid("30DAF4AF-1937-4BF8-84B1-DC3DF2B55422")]
public class ObjectBrowserToolWindow : ToolWindowPaneBase
{
	public ObjectBrowserToolWindow(VisualGDBPackageCommon package) : base(package)
	{
	}

	protected override WindowPane CreateWindowPane(ServiceProvider serviceProvider)
	{
		return new ObjectBrowserPane(serviceProvider);
	}
}

[Guid("7B7135F9-402D-47D0-A3F6-9F5B58DE655F")]
public class OutputToolWindow : ToolWindowPaneBase
{
	public OutputToolWindow(VisualGDBPackageCommon package) : base(package)
	{
	}

	protected override WindowPane CreateWindowPane(ServiceProvider serviceProvider)
	{
		return new OutputPane(serviceProvider, OwnerPackage);
	}
}

[Guid("50D89AF9-8EEA-4202-A379-E50807311FBE")]
internal class ExplorerToolWindow : ToolWindowPaneBase
{
	public ExplorerToolWindow(VisualGDBPackageCommon package) : base(package)
	{
	}

	protected override WindowPane CreateWindowPane(ServiceProvider serviceProvider)
	{
		return new ExplorerPane(serviceProvider);
	}
}

[Guid("CBA47FF4-25DB-4465-BF54-2C4AC1D2EA8C")]
public class CsvGraphExportPane : GenericToolWindowBase<InteractiveGraphViewerControl>
{
	public const string CsvExtension = ".csv";

	public CsvGraphExportPane(VisualGDBPackageCommon package) : base(package, CsvExtension)
	{
	}
}

[Guid("9AE4A507-A241-4CD0-8803-DA73E07539F2")]
internal class GraphToolWindow : ToolWindowPaneBase
{
	public GraphToolWindow(VisualGDBPackageCommon package) : base(package)
	{
	}

	protected override WindowPane CreateWindowPane(ServiceProvider serviceProvider)
	{
		return new GraphPane(serviceProvider, OwnerPackage);
	}
}
