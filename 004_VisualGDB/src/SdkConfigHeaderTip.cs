using System;
using CppProjectEngine.Interfaces;

/// <summary>
/// The tip that the header discovery bar of an ESP-IDF Makefile project shows while sdkconfig.h is
/// missing (EspIdfProject.TryGetHighLevelHeaderDiscoveryTip): the header is generated from the
/// project's sdkconfig by its build, so the button builds the solution. When that build ends, and
/// whenever the project hands a new code model to code sense, the bar looks for the header again.
/// </summary>
internal class SdkConfigHeaderTip : IHighLevelHeaderDiscoveryTip
{
    readonly CMakeProjectModel m_Project;

    public SdkConfigHeaderTip(CMakeProjectModel project)
    {
        m_Project = project;
    }

    public string Text => "sdkconfig.h is generated from the configuration of " + System.IO.Path.GetFileNameWithoutExtension(m_Project.ProjectFilePath) + " when it is built. Build it to make the header available.";

    public string ButtonText => "Build Project";

    public event EventHandler HighLevelFixAttempted;

    public void Execute()
    {
        try
        {
            AppHost.ActionRunner.ActiveSession.BuildSolution(Refresh);
        }
        catch (Exception ex)
        {
            Dialogs2.ShowError(ex);
        }
    }

    /// <summary>
    /// The header may be there now: the bar looks for it again.
    /// </summary>
    public void Refresh() => HighLevelFixAttempted?.Invoke(this, EventArgs.Empty);
}
