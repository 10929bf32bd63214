/*
 * Runs a three-page wizard that creates a Xilinx platform, domain and application from an XSA
 * file. First it loads workspace lists under a progress dialog. After that, each page's ExportData
 * copies its settings into one shared PlatformWizardData, and later pages read it in
 * ConfigurePage. When the wizard finishes, create sends the three creation commands in order
 * through the XsctSession and reports one progress item per command.
 */
using System.Linq;

internal static class PlatformWizardHost
{
	/// <summary><para>Runs the platform creation wizard.</para></summary>
	public static void ShowNewPlatformWizard (XsctSession context, string xsaPath)
	{
		var info = new PlatformWizardData { XsaPath = xsaPath };
		// existingPlatforms and HLs stay null if their query below throws, and are then handed to
		// the pages as null.
		string[] existingPlatforms = null;
		string[] HLs = null;

		System.Func<Dravidor.GUI.Portable.Legacy.IItemizedProgressReporter, int> load = (Dravidor.GUI.Portable.Legacy.IItemizedProgressReporter progressAction) =>
			{
				try
				{
					existingPlatforms = context.GetPlatformList();
				}
				catch
				{
				}

				try
				{
					// Application names and library names are merged into one array, applications
					// first, for the app page.
					HLs = System.Linq.Enumerable.Concat(context.GetAppList(null), context.GetLibraryList()).ToArray();
				}
				catch
				{
				}

				return 0;
			};

		context.ExecuteWithProgress(load, "Analyzing workspace", 500, new string[]
		{
			"Querying existing platforms...",
			"Querying existing applications..."
		});

		var tlb = new VisualGDB.WPF.Wizards.Embedded.Xilinx.NewXilinxPlatformPage(context, existingPlatforms);
		var platform = tlb.Controller;

		platform.ExportData += _ =>
		{
			info.PlatformParams = platform.Parameters;
		};

		var domain = new VisualGDB.WPF.Wizards.Embedded.Xilinx.NewXilinxDomainPage().Controller;
		domain.ConfigurePage += _ =>
		{
			// This uses the label exported by the platform page, so the platform page must have
			// exported before this page is configured.
			domain.Initialize(context, info.PlatformParams.Label, null);
		};

		domain.ExportData += _ =>
		{
			info.DomainParams = domain.DomainParameters;
		};

		var app = new VisualGDB.WPF.Wizards.Embedded.Xilinx.NewXilinxAppPage().Controller;
		app.ConfigurePage += _ =>
		{
			// This needs both DomainParams from the domain page and the platform label, so it
			// relies on the two earlier pages having exported.
			app.Initialize(context, info.DomainParams, info.PlatformParams.Label, "Application", HLs, null, false);
		};

		app.ExportData += _ =>
		{
			info.AppParams = app.Parameters;
		};

		var w = new Dravidor.GUI.Portable.Dialogs.WizardController("New Xilinx Platform", new Dravidor.GUI.Portable.Dialogs.WizardPageController[] { platform, domain, app }, AppHost.GUIService, 870, 700);
		Dravidor.GUI.Portable.Legacy.ItemizedAction<int> wizard = progressAction =>
		{
			return create(info, context, progressAction);
		};

		w.WizardFinishing += (s1, e) =>
		{
			// Creation runs only once the wizard is finishing. The three item labels match the
			// three ReportTaskCompletion calls in create.
			AppHost.ActionRunner.RunItemized<int>(new Dravidor.GUI.Portable.Legacy.ItemizedAction<int>(wizard), "Creating Hardware Platform", default(Dravidor.GUI.Portable.Legacy.ErrorHandler), new string[]
			{
				"Creating Platform...",
                "Creating Domain...",
				"Creating App..."
			});
		};
		w.TryRun();
	}

	private static int create(PlatformWizardData info, XsctSession context, Dravidor.GUI.Portable.Legacy.IItemizedProgressReporter progressAction)
	{
		progressAction.ReportTaskProgress(-1, -1, null);
		using (new XsctSession.ProgressScope(context, progressAction))
		{
			// The platform is created with the processor chosen on the domain page, so every
			// page's data must be set before create runs.
			context.CreatePlatform(info.PlatformParams.Path, info.PlatformParams.Label, info.DomainParams.Processor, info.PlatformParams.Key, info.XsaPath);
			progressAction.ReportTaskCompletion(true);

			context.CreateDomain(info.DomainParams.Name, info.DomainParams.OS, info.DomainParams.Architecture, "cpp", info.DomainParams.Processor, info.AppParams.Template);
			progressAction.ReportTaskCompletion(true);

			context.CreateApp(info.AppParams.Name, info.PlatformParams.Path, info.DomainParams.Name, info.DomainParams.OS, info.AppParams.Template, info.AppParams.Language, false);
			progressAction.ReportTaskCompletion(true);
		}
		return 0;
	}




	/// <summary>
	/// Holds the state shared between the page handlers and create: each params field is filled by
	/// one page's ExportData, and XsaPath is set by the caller.
	/// </summary>
	class PlatformWizardData
	{
		public FileEntry2 PlatformParams;
		public DomainParameters DomainParams;
		public AppParameters AppParams;
		public string XsaPath;
	}
}
