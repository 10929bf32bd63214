using System;
using System.Linq;
using CppProjectEngine.Interfaces;

/// <summary>
/// The tip that the header discovery bar of a Vitis project shows while headers are missing and a
/// domain's BSP lacks its include files (XilinxVitisProject.TryGetHighLevelHeaderDiscoveryTip):
/// its button regenerates those BSPs. Each time the workspace is parsed anew the bar is asked to
/// look again, as the headers may now be there.
/// </summary>
internal class OnBoardingDiscoveryTip : IHighLevelHeaderDiscoveryTip
{
    readonly XilinxVitisProject m_Project;

    public OnBoardingDiscoveryTip(XilinxVitisProject project)
    {
        m_Project = project;
    }

    public string Text => "The BSP of a domain in this workspace has not been generated, so its header files are missing. Regenerate the BSP to make them available.";

    public string ButtonText => "Regenerate BSP";

    public event EventHandler HighLevelFixAttempted;

    public void Execute()
    {
        try
        {
            foreach (var domain in m_Project.ParsedWorkspace?.AllDomains.Where(d => d.BSP?.IsMissingIncludes == true).ToArray() ?? new VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain[0])
                m_Project.RegenerateBsp(domain);
        }
        catch (Exception ex)
        {
            Dialogs2.ShowError(ex);
        }
        Refresh();
    }

    /// <summary>
    /// The workspace was parsed again: the bar looks for the missing headers again.
    /// </summary>
    public void Refresh() => HighLevelFixAttempted?.Invoke(this, EventArgs.Empty);
}
