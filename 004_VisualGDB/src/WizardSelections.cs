/// <summary>
/// The pages of the Android new-project wizard and what they share: the source page shows the
/// panel of the kind chosen on the mode page (skipped for the native executables, which are made
/// from their template with the project name only), and both the source and platform pages see
/// the shared WizardContext.
/// </summary>
internal class WizardSelections
{
    public readonly ModePage ModePage = new ModePage();
    public readonly ProjectSourcePage ProjectPage = new ProjectSourcePage();
    public readonly PlatformPage PlatformPage = new PlatformPage();

    public WizardSelections(string projectDirectory, string projectName)
    {
        WizardContext context = new WizardContext();
        ProjectPage.Context = context;
        PlatformPage.Context = context;
        ProjectPage.SuggestedName = projectName;
        ModePage.ControlsChanged += (sender, e) => ApplyMode();
        ApplyMode();
    }

    void ApplyMode()
    {
        ProjectMode mode = ModePage.Mode;
        ProjectPage.SourceKind = mode;
        ProjectPage.Enabled = mode != ProjectMode.Executable && mode != ProjectMode.TestExecutable;
    }
}
