/*
 * Hosts Visual Studio project wizards. IDTWizard.Execute on a ProjectWizardBase stores the DTE and
 * add-in and reads the project name, folder, template and solution options from the context
 * parameters. It then runs its WizardRunner with itself as the IWizardHost. The runner calls back
 * into WizardHostBase to create or add projects, add configurations and files, and save the
 * solution. ProjectWizardAdapter instead gives inner IProjectWizard implementations a WizardHost
 * wrapper over the same base.
 */
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using VisualGDB.Interfaces.Plugins;
using System;
using System.Windows.Forms;
using System.Linq;
using EnvDTE;
using GardaTec;
using GardaTec.Abstractions;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Documents;
using VisualGDB.VSPackage;
using DravidorCommonGUI;
using VisualGDBSchema.Wizards;

public class WizardHostBase : IWizardHost
{
	protected DTE Dte;
	internal AddInContext AddIn;
	protected string TemplatePath;
	protected bool CreateSolutionFolder;
	/// <summary>
	/// Set after the first successful AddFromFile, so the close-and-reopen in AddFileToSolution
	/// happens at most once per host.
	/// </summary>
	private bool projectAdded;

	internal WizardHostBase(AddInContext addIn, bool createSolutionFolder)
	{
		Dte = addIn.Dte;
		AddIn = addIn;
		CreateSolutionFolder = createSolutionFolder;
	}

	protected WizardHostBase()
	{
	}

	/// <summary>
	/// The base version saves the solution again under its current full name. DoSaveSolution
	/// reaches the ProjectWizardBase override through this virtual call.
	/// </summary>
	public virtual void SaveSolution(string solutionDirectory = null)
	{
		Dte.Solution.SaveAs(Dte.Solution.FullName);
	}

	public GardaTec.Abstractions.IProjectWizardHost CreateWizardHost()
	{
		return new WizardHost(this);
	}

	public void AddSolutionConfiguration(string configurationName, Dictionary<string, bool> projectFlags)
	{
		// Passes null as the configuration to copy from and false for propagation. Per-project
		// flags are applied only when given.
		Dte.Solution.SolutionBuild.SolutionConfigurations.Add(configurationName, null, false);
		if (projectFlags != null)
			SolutionHelper.SetProjectConfigurationFlags(Dte.Solution, projectFlags, configurationName);
	}

	public ProjectAdapter AddFileToSolution(string projectFile)
	{
		Solution sln = (Dte ?? throw new Exception("Missing DTE object")).Solution ?? throw new Exception("Missing solution object");
		string slnFile = sln.FullName;
		// When the solution has a file name and no project has been added yet, the solution is
		// closed without saving and reopened from disk before the first add.
		if (slnFile != "" && !projectAdded)
		{
			sln.Close(false);
			sln.Open(slnFile);
		}

		Project project = sln.AddFromFile(projectFile, false);
		// A null project returns null without setting projectAdded, so the next call reopens the
		// solution again.
		if (project == null)
			return null;

		projectAdded = true;
		return (AddIn ?? throw new Exception("Missing add-in object")).WrapProject(project, true);
	}

	public ProjectAdapter CreateProject(string name, string directory, ProjectOptions options)
	{
		IVCProject proj = new ProjectBuilder().CreateProject(Dte.Solution, name, directory, TemplatePath, CreateSolutionFolder, options);
		if (proj == null)
			throw new Exception("Failed to create a project using VS interfaces");
		return AddIn.WrapProject((Project)proj.Object, true);
	}

	public static int ConfigurationLimit
	{
		get
		{
			return SolutionHelper.MaxConfigurations;
		}
	}

	public bool TryAddFiles(string directory, IEnumerable<string> files)
	{
		return SolutionHelper.TryAddFiles(Dte, directory, files, CreateSolutionFolder, DoSaveSolution);
	}

	public void SaveIfRequired()
	{
		const int VSPROPID_IsSolutionSaveAsRequired = -8014;

		var sp = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Dte);
		var env = sp.GetService(typeof(SVsSolution)) as IVsSolution;
		object pVar;
		// The returned HRESULT is ignored, and pVar may stay null; both the log line and the bool
		// check tolerate that.
		env.GetProperty(VSPROPID_IsSolutionSaveAsRequired, out pVar);

		Diagnostics2.Log.Info("Created a new project. VSPROPID_IsSolutionSaveAsRequired = " + (pVar?.ToString()));

		if (pVar is bool && (bool)pVar)
		{
			int setResult = env.SetProperty(VSPROPID_IsSolutionSaveAsRequired, false);
			Diagnostics2.Log.Info($"Set VSPROPID_IsSolutionSaveAsRequired = 0, result = 0x{setResult:x8}");
		}
	}

	private void DoSaveSolution()
	{
		SaveSolution(null);
	}

	private class WizardHost : GardaTec.Abstractions.IProjectWizardHost
	{
		private readonly WizardHostBase owner;

		public PortableGUIService GUIService
		{
			get
			{
				return PackageServices.GetGUIService();
			}
		}

		public UserPreferences Preferences
		{
			get
			{
				return preferences;
			}
		}

		private readonly UserPreferences preferences = PackageServices.GetUserPreferences();

		public WizardHost(WizardHostBase owner)
		{
			this.owner = owner;
		}

		public TComponent ProvideGlobalComponent<TComponent>()
		{
			if (typeof(TComponent) == typeof(PackageComponent))
				return (TComponent)(object)PackageServices.Package;
			return default(TComponent);
		}

		public void AddProjectFromFile(DocumentPath projectFile, DocumentPath fileToOpen = default)
		{
			owner.AddFileToSolution(projectFile.FullPath);
			string path = fileToOpen.FullPath;
			if (path != null)
				PackageServices.Package.GetIDE().OpenDocument(path, -1, -1, DocumentKind.Default);
		}
	}
}

[System.Runtime.InteropServices.ComVisible(true)]
public class ProjectWizardBase<_WizardClass> : WizardHostBase, IDTWizard, IWizardHost where _WizardClass : WizardRunner, new()
{
	private string rootFolder;
	private string solution;
	private string projectName;
	/// <summary>
	/// Set after the first Save As to the new solution path. Later saves use the solution's current
	/// name.
	/// </summary>
	private bool autoSaveAsDone;

	public bool IsSolutionInSubfolder => CreateSolutionFolder;

	public override void SaveSolution(string solutionDirectory = null)
	{
		var sln = Dte.Solution;
		if (CreateSolutionFolder && !autoSaveAsDone)
		{
			string slnFile;

			// Example: rootFolder C:\work\Foo, projectName Foo and no solution name give
			// C:\work\Foo\Foo.sln. With solution name Bar, the folder above the root is used,
			// giving C:\work\Bar.sln.
			if (string.IsNullOrEmpty(this.solution))
				slnFile = Path.Combine(solutionDirectory ?? rootFolder, projectName + ".sln");
			else
				slnFile = Path.Combine(Path.GetDirectoryName(solutionDirectory ?? rootFolder), this.solution + ".sln");

			Directory.CreateDirectory(Path.GetDirectoryName(slnFile));
			sln.SaveAs(slnFile);
			autoSaveAsDone = true;
			return;
		}

		sln.SaveAs(sln.FullName);
	}

	public void Execute(object app, int hwndOwner, ref object[] ContextParams, ref object[] CustomParams, ref wizardResult retval)
	{
		Execute(app, (IntPtr)hwndOwner, ref ContextParams, ref CustomParams, ref retval);
	}

	public void Execute(object app, IntPtr pParent, ref object[] ContextParams, ref object[] CustomParams, ref wizardResult retval)
	{
		try
		{
			Dte = (DTE)app;
			AddIn = VisualGDBPackageCommon.ProvideActiveInstance(false, Dte).EnsureAddInIsInitialized(true);

			// ContextParams positions 1 to 5 are read by index and cast. A missing entry or a
			// wrong type throws and is reported through the catch below.
			projectName = (string)ContextParams[1];
			rootFolder = (string)ContextParams[2];
			TemplatePath = (string)ContextParams[3];
			CreateSolutionFolder = (bool)ContextParams[4];
			solution = (string)ContextParams[5];

			// A path with spaces needs confirmation, and cancelling backs out before anything is
			// created.
			if (rootFolder.Contains(" ") &&
				!ErrorReporter.Confirm("The project path contains spaces.\nGDB does not support paths with spaces correctly. Some of your breakpoints will not work.\nDo you want to proceed with the current path nonetheless?.", "VisualGDB", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning))
			{
				retval = wizardResult.wizardResultBackOut;
				return;
			}

			EnvDTE.Solution sln = Dte.Solution;

			// With a new solution folder, the current solution is closed first; the true argument
			// saves it before closing.
			if (CreateSolutionFolder)
				sln.Close(true);

			// Wrapped wizards return null here, so only wizards run directly get the save and the
			// language service reattachment.
			var proj = wizard.DoRunWizardOrThrowException(this, rootFolder, projectName);
			if (proj != null)
			{
				SaveSolution(null);
				var cppLanguageService = ((LanguageServiceHost)AddIn).LanguageServices.GetCppLanguageServiceInstance();
				if (cppLanguageService != null)
					cppLanguageService.ReattachToProject(proj.FullPath);
			}

			// Only new solutions are trimmed. The predicate is true for every platform whose
			// lower-cased name is neither win32 nor x86.
			if (CreateSolutionFolder)
				RemoveUnsupportedPlatforms((DTE)app);

			AddIn.CompleteProjectCreation();
			SaveIfRequired();
			if (PackageServices.Package.HasPendingErrors())
				ErrorReporter.ShowPendingErrors();

			retval = wizardResult.wizardResultSuccess;
		}
		catch (Exception ex)
		{
			// Cancellation from any step becomes a back-out result with no error dialog. Other
			// exceptions are shown and marked as failures.
			if (ex is OperationCanceledException)
				retval = wizardResult.wizardResultBackOut;
			else
			{
				retval = wizardResult.wizardResultFailure;
				ErrorReporter.ShowError(ex, true);
			}
		}

	}

	private static void RemoveUnsupportedPlatforms(DTE dte)
	{
		SolutionHelper.RemoveSolutionPlatforms(dte, platform => platform.ToLower() != "win32" && platform.ToLower() != "x86");
	}

	private _WizardClass wizard = new _WizardClass();
}

public class ProjectWizardAdapter<TInnerWizard> : WizardRunner where TInnerWizard : class, IProjectWizard, new()
{
	public override IVCProject DoRunWizardOrThrowException(IWizardHost host, string rootFolder, string projectName)
	{
		// Passes a WizardHost wrapper and parameters built from the folder and name. Returning
		// null tells Execute there is no project object.
		innerWizard.Run(host.CreateWizardHost(), WizardRunner.CreateProjectParameters(rootFolder, projectName));
		return null;
	}

	private TInnerWizard innerWizard = new TInnerWizard();
}

public class WrappedProjectWizard<TInnerWizard> : ProjectWizardBase<ProjectWizardAdapter<TInnerWizard>> where TInnerWizard : class, IProjectWizard, new()
{
}
