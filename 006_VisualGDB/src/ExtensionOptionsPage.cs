/*
 * Declares six COM-visible property pages that add no members; each passes only its display title,
 * with null as the second argument, to PropertyPageBase.
 */
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;

/// <summary>
/// ComVisible lets COM create and call this page.
/// </summary>
[ComVisible(true)]
public class ProjectItemsToolWindow : PropertyPageBase
{
	public ProjectItemsToolWindow() : base("Project Items", null) { }
}

[ComVisible(true)]
public class DebugToolWindow : PropertyPageBase
{
	public DebugToolWindow() : base("Debug", null) { }
}
[ComVisible(true)]
public class HeadersSolutionExplorerToolWindow : PropertyPageBase
{
	public HeadersSolutionExplorerToolWindow() : base("Headers (Solution Explorer)", null) { }
}
[ComVisible(true)]
public class AdvancedToolWindow : PropertyPageBase
{
	public AdvancedToolWindow() : base("Advanced", null) { }
}

[ComVisible(true)]
public class DeploymentToolWindow : PropertyPageBase
{
	public DeploymentToolWindow() : base("Deployment", null) { }
}

[ComVisible(true)]
public class ExportedSettingsToolWindow : PropertyPageBase
{
	public ExportedSettingsToolWindow() : base("Exported Settings", null) { }
}
