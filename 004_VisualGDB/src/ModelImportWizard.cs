/// <summary>
/// Runs a three-page wizard for importing a language model and reports whether the user finished
/// it. A shared WizardState holds the three page models and a WizardResult, and the page events
/// pass a ChatCompletionClientSetup forward through it. The type page exports an initial setup, the
/// cloud page is configured from that setup and exports an updated one, and the selection page is
/// configured from whichever setup was stored last. The cloud page is enabled only when the type
/// page's UseCloud is true.
/// </summary>
public class ModelImportWizard {
  public static bool RunImportWizard(Dravidor.GUI.Portable.Services.PortableGUIService guiService, AIEngine host) {
    ModelImportWizard.WizardState state = new ModelImportWizard.WizardState();
    state.TypePage = new ObroVex.Wizards.ModelImport.ModelTypePage.ModelImpl(host);
    state.CloudPage = new ObroVex.Wizards.ModelImport.CloudConfigurationPage.ModelImpl(host);
    state.SelectionPage = new ObroVex.Wizards.ModelImport.ModelSelectionPage.ModelImpl(host);
    state.Result = new ModelImportWizard.WizardResult();
    state.TypePage.ExportData += new Dravidor.GUI.Portable.Dialogs.WizardPageController.PageDelegate(state.OnTypePageExport);
    state.CloudPage.ConfigurePage += new Dravidor.GUI.Portable.Dialogs.WizardPageController.PageDelegate(state.ConfigureCloudPage);
    state.CloudPage.ExportData += new Dravidor.GUI.Portable.Dialogs.WizardPageController.PageDelegate(state.OnCloudPageExport);
    state.SelectionPage.ConfigurePage += new Dravidor.GUI.Portable.Dialogs.WizardPageController.PageDelegate(state.ConfigureSelectionPage);
    // The handlers read Result.Setup, which is first filled when the type page exports, so the
    // type page is listed first.
    Dravidor.GUI.Portable.Dialogs.WizardController wizard = guiService.CreateWizard("Import a Language Model", new Dravidor.GUI.Portable.Dialogs.WizardPageController[] { state.TypePage , state.CloudPage , state.SelectionPage });
    wizard.UpdatePageVisibility += new System.EventHandler(state.UpdatePageVisibility);
    wizard.WizardFinishing += new System.EventHandler(state.OnWizardFinishing);
    // Raised once before running so the cloud page's enabled state already matches the type page's
    // initial UseCloud value.
    wizard.RaiseUpdatePageVisibilityEvent();
    // Completed is set only in OnWizardFinishing, so the method returns false unless the finishing
    // event fired.
    wizard.RunOrThrow();
    return state.Result.Completed;
  }
  private class WizardResult {
    public ObroVex.Engine.ChatCompletionClientSetup Setup;
    private bool completed;
    public bool Completed {
      get { return this.completed; }
      internal set { this.completed = value; }
    }
  }
  private sealed class WizardState {
    public ModelImportWizard.WizardResult Result;
    public ObroVex.Wizards.ModelImport.ModelTypePage.ModelImpl TypePage;
    public ObroVex.Wizards.ModelImport.CloudConfigurationPage.ModelImpl CloudPage;
    public ObroVex.Wizards.ModelImport.ModelSelectionPage.ModelImpl SelectionPage;
    internal void OnTypePageExport(Dravidor.GUI.Portable.Dialogs.WizardPageController page) {
      Result.Setup = this.TypePage.ComputeSetup();
    }
    internal void ConfigureCloudPage(Dravidor.GUI.Portable.Dialogs.WizardPageController page) {
      // CloudDriver comes from the type page, and Result.Setup at this point holds the setup the
      // type page exported.
      this.CloudPage.Configure(Result.Setup, this.TypePage.CloudDriver);
    }
    internal void OnCloudPageExport(Dravidor.GUI.Portable.Dialogs.WizardPageController page) {
      // Overwrites the type page's setup, so the selection page is configured with the
      // cloud-adjusted setup.
      Result.Setup = this.CloudPage.GetUpdatedSetup();
    }
    internal void ConfigureSelectionPage(Dravidor.GUI.Portable.Dialogs.WizardPageController page) {
      this.SelectionPage.Configure(Result.Setup, this.TypePage.ModelTypeHintIcon);
    }
    internal void UpdatePageVisibility(object sender, System.EventArgs e) {
      this.CloudPage.PageEnabled = this.TypePage.UseCloud;
    }
    internal void OnWizardFinishing(object sender, System.EventArgs e) {
      Result.Completed = true;
    }
  }
}
