/*
 * Adds a domain and an application to an existing platform of a parsed Vitis workspace through a
 * two-page wizard. The platform is looked up by name first. It is then made active in the XSCT
 * session so its domains and the app and library names can be read under a progress dialog. The
 * domain and app pages export their settings into a shared ImportWizardData. On finish, create
 * reactivates the platform, then creates the domain and then the app.
 */
using System.Linq;
using MeldeTia.Tools;

internal static class WorkspaceImport
{
	public static void ShowImportWizard(XsctSession context, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace workspace, string platformName, string prePopParam)
	{
		var info = new ImportWizardData { WorkspacePath = workspace.FullPath, PlatformName = platformName };

		VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes.DomainProperties[] existingDomains = null;
		string[] HLs = null;
		// This throws before any UI is shown if no workspace platform has this name. If names
		// repeat, the first match is used.
		var platform = workspace.Platforms.FirstOrDefault(p => p.Name == platformName) ?? throw new System.Exception("Unrecognized platform: " + platformName);
		System.Func<Dravidor.GUI.Portable.Legacy.IItemizedProgressReporter, int> querySoftwareHierarchy = progressAction =>
		{
			try
			{
				// The domain query depends on this activation sharing its try block, so if
				// activation throws, existingDomains stays null. After activation, the first
				// progress item is marked complete.
				context.SetActivePlatform(platformName);
				progressAction.ReportTaskCompletion(true);
				// Each domain name is expanded into its properties with one extra session query
				// per domain.
				existingDomains = context.GetDomainList().ArraySelect(d => context.GetDomainProperties(d));
			}
			catch
			{
			}

			try
			{
				HLs = System.Linq.Enumerable.Concat(context.GetAppList(null), context.GetLibraryList()).ToArray();
			}
			catch
			{
			}

			return 0;
		};
		context.ExecuteWithProgress(querySoftwareHierarchy, "Analyzing workspace", 500, new string[]
		{
			"Loading platform...",
			"Querying existing domains...",
			"Querying existing apps..."
		});

		var domain = new VisualGDB.WPF.Wizards.Embedded.Xilinx.NewXilinxDomainPage().Controller;
		domain.ConfigurePage += _ =>
		{
			// The domain page receives the XSA file of the looked-up platform and the existing
			// domains, which may be null if the query failed.
			domain.Initialize(context, platform.XSAFile, existingDomains);
		};
		domain.ExportData += _ =>
		{
			info.DomainParams = domain.DomainParameters;
		};

		var app = new VisualGDB.WPF.Wizards.Embedded.Xilinx.NewXilinxAppPage().Controller;
		app.ConfigurePage += _ =>
		{
			// prePopParam is passed straight through to the app page. DomainParams comes from the
			// domain page's export, so that page must have exported first.
			app.Initialize(context, info.DomainParams, platform.XSAFile, "Application", HLs, prePopParam, false);
		};
		app.ExportData += _ =>
		{
			info.AppParams = app.Parameters;
		};

		var w = new Dravidor.GUI.Portable.Dialogs.WizardController("New Xilinx Platform", new Dravidor.GUI.Portable.Dialogs.WizardPageController[] { domain, app }, AppHost.GUIService, 870, 700);
		Dravidor.GUI.Portable.Legacy.ItemizedAction<int> wizard = progressAction =>
		{
			return create(info, context, progressAction);
		};

		w.WizardFinishing += (s1, e) =>
		{
			AppHost.ActionRunner.RunItemized<int>(new Dravidor.GUI.Portable.Legacy.ItemizedAction<int>(wizard), "Creating Hardware Platform", default(Dravidor.GUI.Portable.Legacy.ErrorHandler), new string[]
			{
				"Loading platform...",
                "Creating Domain...",
				"Creating app..."
			});
		};
		w.TryRun();
	}

	private static int create(ImportWizardData info, XsctSession context, Dravidor.GUI.Portable.Legacy.IItemizedProgressReporter progressAction)
	{
		progressAction.ReportTaskProgress(-1, -1, null);
		using (new XsctSession.ProgressScope(context, progressAction))
		{
			// Activation is repeated here so that the following domain and app commands target
			// this platform, and it counts as the first of the three progress items.
			context.SetActivePlatform(info.PlatformName);
			progressAction.ReportTaskCompletion(true);

			context.CreateDomain(info.DomainParams.Name, info.DomainParams.OS, info.DomainParams.Architecture, "cpp", info.DomainParams.Processor, info.AppParams.Template);
			progressAction.ReportTaskCompletion(true);

			// The domain is created before the app because the app refers to it by
			// DomainParams.Name.
			context.CreateApp(info.AppParams.Name, info.PlatformName, info.DomainParams.Name, info.DomainParams.OS, info.AppParams.Template, info.AppParams.Language, false);
			progressAction.ReportTaskCompletion(true);
		}
		return 0;
	}


	/// <summary>
	/// Filled by the caller (WorkspacePath, PlatformName) and by the two pages' ExportData
	/// handlers, then read by create.
	/// </summary>
	class ImportWizardData
	{
		public DomainParameters DomainParams;
		public AppParameters AppParams;
		public string WorkspacePath;
		public string PlatformName;
	}
}
