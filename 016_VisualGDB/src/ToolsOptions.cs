/*
 * Six COM-visible property pages. Each gives the managed base page only a title, with null as the
 * second argument, and all behaviour comes from the base class.
 */
using System.Runtime.InteropServices;

/// <summary>
/// COM-visible so the page can be created through COM.
/// </summary>
[ComVisible(true)]
public class ProjectItemsPage : ManagedPropertyPage
{
    public ProjectItemsPage()
        : base("Project Items", null)
    { }
}

[ComVisible(true)]
public class DebugPage : ManagedPropertyPage
{
    public DebugPage()
        : base("Debug", null)
    { }
}

[ComVisible(true)]
public class HeadersExplorerPage : ManagedPropertyPage
{
    public HeadersExplorerPage()
        : base("Headers (Solution Explorer)", null)
    { }
}

[ComVisible(true)]
public class AdvancedPage : ManagedPropertyPage
{
    public AdvancedPage()
        : base("Advanced", null)
    { }
}

[ComVisible(true)]
public class DeploymentPage : ManagedPropertyPage
{
    public DeploymentPage()
        : base("Deployment", null)
    { }
}


[ComVisible(true)]
public class ExportedSettingsPage : ManagedPropertyPage
{
    public ExportedSettingsPage()
        : base("Exported Settings", null)
    { }
}
