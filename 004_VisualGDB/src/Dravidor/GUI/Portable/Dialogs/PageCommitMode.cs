namespace Dravidor.GUI.Portable.Dialogs
{
    /// <summary>
    /// Why WizardController commits a page: the user went past it to a later page, or the wizard
    /// is finishing.
    /// </summary>
    public enum PageCommitMode
    {
        NextPageSelected,
        WizardCompleting,
    }
}
