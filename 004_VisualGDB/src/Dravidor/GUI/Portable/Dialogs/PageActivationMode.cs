namespace Dravidor.GUI.Portable.Dialogs
{
    /// <summary>
    /// How WizardController brings a page up: once for every page while the wizard loads, then
    /// each time it is shown going forward or through a step back.
    /// </summary>
    public enum PageActivationMode
    {
        WizardLoading,
        PageShownNormally,
        PageShownThroughBackStep,
    }
}
