/*
 * Runs a two-page wizard that adds a Xilinx app or library to one platform of a Vitis workspace.
 * ShowNewXilinxWizard first queries the XSCT session under a progress dialog for the platform's
 * non-boot domains, the apps already bound to each domain, and all app and library names. The
 * domain page then exports the chosen domain into a shared DomainContext. The app page reads that
 * domain when configured and writes its parameters back. When the wizard finishes, RunCreation
 * uses the filled context to select the platform again and create the app through the same
 * session.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Legacy;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.WPF.Wizards.Embedded.Xilinx;

static class XilinxDomainWizard
{
    /// <summary>
    /// Copies only the four fields the creation step and app page use from the page's selection.
    /// </summary>
    static DomainParameters DomainFromPage(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes.DomainProperties domain)
    {
        return new DomainParameters
        {
            Architecture = domain.Architecture,
            Processor = domain.Processor,
            Name = domain.Name,
            OS = domain.OS
        };
    }

    public static void ShowNewXilinxWizard(XsctSession tools, ParsedVitisWorkspace workspace, string platform, string appName, bool library)
    {
        string selectedPlatform = platform;
        var context = new DomainContext { WorkspacePath = workspace.FullPath, PlatformName = selectedPlatform };
        VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes.DomainProperties[] existingDomains = null;
        var existingApps = new Dictionary<string, string>();
        string[] allApps = null;
        Exception analysisError = null;

        // Fails before any XSCT query if no platform has exactly this name.
        var platformData = workspace.Platforms.FirstOrDefault(p => p.Name == selectedPlatform) ?? throw new Exception("Unrecognized platform: " + selectedPlatform);
        // Every lookup failure inside is caught, so the wizard still opens with whatever data
        // was gathered; only a null domain list stops it afterwards, reporting the original error.
        tools.ExecuteWithProgress<int>(reporter =>
        {
            try
            {
                tools.SetActivePlatform(selectedPlatform);
                reporter.ReportTaskCompletion(true);

                // Boot domains are dropped so they cannot be picked as the target.
                existingDomains = tools.GetDomainList().Select(d => tools.GetDomainProperties(d)).ArrayWhere(d => !d.IsBootDomain);

                // Builds a map from domain name to app name; if two apps share a domain, the last
                // one queried wins, and a null application list counts as empty.
                if (appName != null)
                    foreach (var bspApp in (tools.GetSystemProperties(appName).Applications ?? new string[0]))
                    {
                        try
                        {
                            var bspAppProperties = tools.GetAppProperties(bspApp);
                            if (bspAppProperties.Domain != null)
                                existingApps[bspAppProperties.Domain] = bspApp;
                        }
                        catch
                        {
                        }
                    }
            }
            catch (Exception ex)
            {
                analysisError = ex;
            }

            try
            {
                // On failure allApps stays null and the app page receives null instead of a name
                // list.
                allApps = tools.GetAppList(null).Concat(tools.GetLibraryList()).ToArray();
            }
            catch
            {
            }

            return 0;
        }, "Analyzing workspace", 500, new[] { "Loading platform...", "Querying existing domains...", "Querying existing apps..." });

        // A null list means the domain query never finished, because an empty platform still
        // yields an empty array.
        if (existingDomains == null)
            throw analysisError != null ? new Exception(analysisError.Message, analysisError) : new Exception("No domains found in the platform. Please create a domain first.");

        string kind = library ? "Library" : "App";

        var domainPage = new ExistingXilinxDomainPage().Controller;
        domainPage.ConfigurePage += page =>
        {
            // Runs each time the page is configured, so the page is refilled from the same
            // pre-queried data.
            domainPage.Initialize(existingDomains, existingApps, library);
        };

        domainPage.ExportData += page =>
        {
            context.Domain = DomainFromPage(domainPage.Domain);
        };

        var appPage = new NewXilinxAppPage().Controller;

        appPage.ConfigurePage += page =>
        {
            // Depends on the domain page having exported first, since context.Domain is only set
            // there.
            appPage.Initialize(tools, context.Domain, platformData.XSAFile, library ? "Library" : "Application", allApps, appName, library);
        };

        appPage.ExportData += page =>
        {
            context.Tools = appPage.Parameters;
        };

        var wizard = new WizardController("New Xilinx " + kind, new WizardPageController[] { domainPage, appPage }, AppHost.GUIService, 870, 700);
        wizard.WizardFinishing += (s, e) =>
        {
            AppHost.ActionRunner.RunItemized<int>(reporter => RunCreation(context, tools, reporter, library), "Creating " + kind, default(ErrorHandler), new[] { "Loading platform...", "Creating " + kind + "..." });
        };
        wizard.TryRun();
    }

    static int RunCreation(DomainContext context, XsctSession tools, IItemizedProgressReporter reporter, bool isLibrary)
    {
        reporter.ReportTaskProgress(-1, -1, null);
        // The using block ends the session's progress hookup even if creation throws.
        using (new XsctSession.ProgressScope(tools, reporter))
        {
            // Each ReportTaskCompletion advances one of the two itemized steps named by the
            // caller.
            tools.SetActivePlatform(context.PlatformName);
            reporter.ReportTaskCompletion(true);
            // Libraries are created with a null platform name; apps get the selected platform.
            tools.CreateApp(context.Tools.Name, isLibrary ? null : context.PlatformName, context.Domain.Name, context.Domain.OS, context.Tools.Template, context.Tools.Language, isLibrary);
            reporter.ReportTaskCompletion(true);
        }

        return 0;
    }

    /// <summary>
    /// Mutable state shared by the page event handlers and RunCreation; Domain and Tools are null
    /// until the respective pages export.
    /// </summary>
    class DomainContext
    {
        public DomainParameters Domain;
        public AppParameters Tools;
        public string WorkspacePath;
        public string PlatformName;
    }
}
