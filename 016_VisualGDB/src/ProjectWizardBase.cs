/*
 * These types create or add projects and solution configurations through the IDE automation object
 * (DTE) for project wizards. DteWizard is the COM wizard entry point. Its Execute copies names and
 * paths from the context parameters into the shared fields dte, addIn, projectRoot and
 * createSolution, then runs a WizardRunnerBase subclass. Afterwards it saves the solution,
 * reattaches the C++ language service, prunes platforms for a new solution and clears the
 * solution's save-as flag. Inner wizards get a WizardHost, which calls back into the same
 * ProjectWizardBase instance, so they see the fields Execute already set. ProjectWizardAdapter
 * runs an IProjectWizard through that host and returns no project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.GUI.Portable.Services;
using GardaTec.Abstractions;
using ZalmeZa.Documents;
using VisualGDB.Interfaces.Plugins;

public class ProjectWizardBase : IProjectWizard2
{
    /// <summary>
    /// Solution property id that ClearSaveAsRequirement reads through IVsSolution and resets to
    /// false.
    /// </summary>
    private const int VSPROPID_IsSolutionSaveAsRequired = -8014;

    protected DTE dte;
    internal AddIn addIn;
    protected string projectRoot;
    protected bool createSolution;
    /// <summary>
    /// Becomes true after the first successful AddFromFile. Until then, AddProjectFromFile2 closes
    /// and reopens a saved solution before adding.
    /// </summary>
    private bool projectAdded;

    /// <summary>
    /// Takes the DTE from the add-in, so both shared objects are set before any member uses them.
    /// </summary>
    internal ProjectWizardBase(AddIn addIn, bool createSolution)
    {
        dte = addIn.Dte2;
        this.addIn = addIn;
        this.createSolution = createSolution;
    }

    /// <summary>
    /// Used by DteWizard, which fills dte, addIn and the other fields itself at the start of
    /// Execute.
    /// </summary>
    protected ProjectWizardBase()
    {
    }

    /// <summary>
    /// The base version ignores directory and saves the solution in place under its current
    /// FullName. DteWizard overrides this to choose a new path.
    /// </summary>
    public virtual void SaveSolution(string directory = null)
    {
        dte.Solution.SaveAs(dte.Solution.FullName);
    }

    public IProjectWizardHost CreateWizardHost()
    {
        return new WizardHost(this);
    }

    public void AddSolutionConfiguration(string configurationName, Dictionary<string, bool> projectsToBuild)
    {
        // A null existing-configuration name copies no configuration, and false stops the new name
        // from spreading to the projects. Per-project build flags are set only when a map is
        // given.
        dte.Solution.SolutionBuild.SolutionConfigurations.Add(configurationName, null, false);
        if (projectsToBuild != null)
            SolutionConfigurationHelper.SetShouldBuild(dte.Solution, projectsToBuild, configurationName);
    }

    public IProjectInfo AddProjectFromFile2(string projectFile)
    {
        if (dte == null)
            throw new Exception("Missing DTE object");
        Solution solution = dte.Solution;
        if (solution == null)
            throw new Exception("Missing solution object");

        // An unsaved solution has an empty FullName and is not reopened. For a saved one the
        // reopen happens once per wizard instance, and Close(false) discards unsaved changes.
        string solutionPath = solution.FullName;
        if (solutionPath != "" && !projectAdded)
        {
            solution.Close(false);
            solution.Open(solutionPath);
        }

        Project project = solution.AddFromFile(projectFile, false);
        // projectAdded stays false on a null result, so the next call reopens the solution again.
        if (project == null)
            return null;

        projectAdded = true;
        // This is checked only after AddFromFile, so a missing add-in throws with the project
        // already in the solution.
        if (addIn == null)
            throw new Exception("Missing add-in object");
        return addIn.WrapProject(project, true);
    }

    public IProjectInfo CreateProject(string projectName, string projectDirectory, PlaceholderType2 options)
    {
        // Uses projectRoot and createSolution as set by the constructor or by DteWizard.Execute. A
        // null project is turned into an exception rather than a null result.
        IVCProject project = new VcProjectFactory().CreateProject(dte.Solution, projectName, projectDirectory, projectRoot, createSolution, options);
        if (project == null)
            throw new Exception("Failed to create a project using VS interfaces");
        return addIn.WrapProject((Project)project.Object, true);
    }

    /// <summary>
    /// The classic wizards (IProjectWizard2) edit the project that they create or add as a
    /// BuildTarget3 over its VC project.
    /// </summary>
    BuildTarget3 IProjectWizard2.CreateProject(string name, string directory, PlaceholderType2 type)
    {
        // Goes through the public CreateProject, so its null check and add-in wrapping apply here
        // as well.
        return ToBuildTarget(CreateProject(name, directory, type));
    }

    BuildTarget3 IProjectWizard2.FindProject(string projectFile)
    {
        // A null from AddProjectFromFile2 passes through as null instead of an empty BuildTarget3.
        IProjectInfo project = AddProjectFromFile2(projectFile);
        return project == null ? null : ToBuildTarget(project);
    }

    private BuildTarget3 ToBuildTarget(IProjectInfo project)
    {
        // A project that is no IDE project object (a CMake project model) has no VC project.
        Project dteProject = project.NativeProject as Project;
        // The project's FullName is kept even when no VC wrapper can be made.
        return new BuildTarget3(project.FullName, dteProject == null ? null : new VcProjectFactory().WrapExistingProject(dte.Solution, dteProject));
    }

    void IProjectWizard2.SetOptions(string configurationName, Dictionary<string, bool> projectsToBuild)
    {
        AddSolutionConfiguration(configurationName, projectsToBuild);
    }

    bool IProjectWizard2.HasAnyMatch(string configurationName, IEnumerable<string> platforms)
    {
        // Only forwards to RunWizardStep. The configuration name and platforms go on to the helper
        // unchanged.
        return RunWizardStep(configurationName, platforms);
    }

    void IProjectWizard2.Initialize(string directory)
    {
        // DteWizard uses this directory in place of localDirectory when it builds the path of a
        // new solution file.
        SaveSolution(directory);
    }

    IProjectWizardHost IProjectWizard2.GetHost()
    {
        return CreateWizardHost();
    }

    public static int BuildFlags
    {
        get { return SolutionConfigurationHelper.OpenOperationCount; }
    }

    public bool RunWizardStep(string configurationName, IEnumerable<string> platforms)
    {
        // The callback is virtual underneath, so a save the helper starts goes through DteWizard's
        // path logic when this is a DteWizard.
        return SolutionConfigurationHelper.TryAddSolutionConfiguration(dte, configurationName, platforms, createSolution, SaveSolutionToDefaultLocation);
    }

    public void ClearSaveAsRequirement()
    {
        // The cast requires the DTE object to implement the OLE IServiceProvider; otherwise it
        // throws InvalidCastException.
        ServiceProvider serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte);
        IVsSolution vsSolution = serviceProvider.GetService(typeof(SVsSolution)) as IVsSolution;

        object isSaveAsRequired;
        vsSolution.GetProperty(VSPROPID_IsSolutionSaveAsRequired, out isSaveAsRequired);
        Diagnostics2.Log.Info("Created a new project. VSPROPID_IsSolutionSaveAsRequired = " + isSaveAsRequired?.ToString());

        // Only a boxed true is cleared. A null or non-bool property value leaves the solution
        // untouched, and only the logged value shows it. The SetProperty HRESULT is logged as
        // eight hex digits but is not checked.
        if (isSaveAsRequired is bool && (bool)isSaveAsRequired)
        {
            int result = vsSolution.SetProperty(VSPROPID_IsSolutionSaveAsRequired, false);
            Diagnostics2.Log.Info(string.Format("Set VSPROPID_IsSolutionSaveAsRequired = 0, result = 0x{0:x8}", result));
        }
    }

    private void SaveSolutionToDefaultLocation()
    {
        // A null directory makes DteWizard fall back to localDirectory.
        SaveSolution(null);
    }

    /// <summary>
    /// Handed to inner wizards so that they can reach the GUI service, preferences and the action
    /// runner, and add projects through the owning wizard.
    /// </summary>
    private class WizardHost : IProjectWizardHost
    {
        private readonly ProjectWizardBase wizard;
        /// <summary>
        /// The service registry is fetched once, when the host is created, and the same instance is
        /// returned every time.
        /// </summary>
        private readonly IServiceRegistry preferences = AppHost.GetServiceRegistry();

        public WizardHost(ProjectWizardBase wizard)
        {
            this.wizard = wizard;
        }

        public PortableGUIService GUIService
        {
            get { return AppHost.GUIService; }
        }

        public IServiceRegistry Preferences
        {
            get { return preferences; }
        }

        public TComponent ProvideGlobalComponent<TComponent>()
        {
            // Only ProjectWizardComponent is served, with the action runner. Any other type yields
            // default, which is null for reference types.
            if (typeof(TComponent) == typeof(ProjectWizardComponent))
                return (TComponent)(object)AppHost.ActionRunner;
            return default(TComponent);
        }

        public void AddProjectFromFile(DocumentPath projectFile, DocumentPath fileToOpen = default(DocumentPath))
        {
            // The IProjectInfo result is discarded. The second document is opened only when its
            // FullPath is non-null.
            wizard.AddProjectFromFile2(projectFile.FullPath);
            string pathToOpen = fileToOpen.FullPath;
            if (pathToOpen != null)
                AppHost.Instance.OpenDocument(pathToOpen, -1, -1, OpenDocumentFlags.None);
        }
    }
}

/// <summary>
/// COM-visible IDTWizard entry point. Each wizard object creates its own runner instance of
/// _WizardClass.
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
public class DteWizard<_WizardClass> : ProjectWizardBase, IDTWizard, IProjectWizard2 where _WizardClass : WizardRunnerBase, new()
{
    private string localDirectory;
    private string solutionName;
    private string projectName;
    /// <summary>
    /// Makes the new-solution SaveAs happen once. Later SaveSolution calls save in place.
    /// </summary>
    private bool solutionSaved;
    private _WizardClass wizard = new _WizardClass();

    public bool CreateSolutionEnabled
    {
        get { return createSolution; }
    }

    public override void SaveSolution(string directory = null)
    {
        Solution solution = dte.Solution;
        // Example: localDirectory C:\Proj\App and projectName App with no solutionName gives
        // C:\Proj\App\App.sln. A solutionName of Sln goes one folder up and gives C:\Proj\Sln.sln.
        // The folder is created before SaveAs.
        if (createSolution && !solutionSaved)
        {
            string solutionPath;
            if (string.IsNullOrEmpty(solutionName))
                solutionPath = Path.Combine(directory ?? localDirectory, projectName + ".sln");
            else
                solutionPath = Path.Combine(Path.GetDirectoryName(directory ?? localDirectory), solutionName + ".sln");

            Directory.CreateDirectory(Path.GetDirectoryName(solutionPath));
            solution.SaveAs(solutionPath);
            solutionSaved = true;
            return;
        }

        solution.SaveAs(solution.FullName);
    }

    public void Execute(object application, int hwndOwner, ref object[] contextParams, ref object[] customParams, ref wizardResult retval)
    {
        // The int window handle is widened to IntPtr and handled by the overload below.
        Execute(application, (IntPtr)hwndOwner, ref contextParams, ref customParams, ref retval);
    }

    public void Execute(object application, IntPtr hwndOwner, ref object[] contextParams, ref object[] customParams, ref wizardResult retval)
    {
        try
        {
            // Context entries 1 to 5 are cast directly. A short array or a wrong type throws,
            // which the catch below reports as a failure.
            dte = (DTE)application;
            addIn = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(false, dte).EnsureAddInIsInitialized(true);
            projectName = (string)contextParams[1];
            localDirectory = (string)contextParams[2];
            projectRoot = (string)contextParams[3];
            createSolution = (bool)contextParams[4];
            solutionName = (string)contextParams[5];

            // Cancelling the spaces prompt backs out before any solution or project is touched.
            if (localDirectory.Contains(" ") && !ErrorReporter.Confirm("The project path contains spaces.\nGDB does not support paths with spaces correctly. Some of your breakpoints will not work.\nDo you want to proceed with the current path nonetheless?.", "VisualGDB", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation))
            {
                retval = wizardResult.wizardResultBackOut;
                return;
            }

            Solution solution = dte.Solution;
            // For a new solution, Close(true) saves the current solution before closing it.
            if (createSolution)
                solution.Close(true);

            // Adapted wizards return null here, so the save and the language-service reattach are
            // skipped for them.
            IVCProject project = wizard.DoRunWizardOrThrowException(this, localDirectory, projectName);
            if (project != null)
            {
                SaveSolution(null);
                CppLanguageService.CppLanguageServiceObject languageService = addIn.Package.GetCppLanguageServiceInstance();
                if (languageService != null)
                    languageService.ReattachToProject(project.FullPath);
            }

            // Pruning of platforms happens only when this wizard created the solution.
            if (createSolution)
                RemoveWin32Platforms(dte);

            addIn.RefreshState();
            ClearSaveAsRequirement();
            if (AppHost.ActionRunner.HasPendingErrorReports())
                ErrorReporter.ShowPendingReports();

            retval = wizardResult.wizardResultSuccess;
        }
        catch (Exception ex)
        {
            // A cancellation backs out without an error report. Any other exception is a failure
            // and is reported.
            if (ex is OperationCanceledException)
                retval = wizardResult.wizardResultBackOut;
            else
            {
                retval = wizardResult.wizardResultFailure;
                ErrorReporter.ReportException(ex);
            }
        }
    }

    private static void RemoveWin32Platforms(DTE dte)
    {
        // The predicate is false only for "win32" and "x86" in any letter case, such as "Win32" or
        // "X86". Every other platform name gives true.
        SolutionConfigurationHelper.RemoveUnwantedPlatforms(dte, platform => platform.ToLower() != "win32" && platform.ToLower() != "x86");
    }
}

/// <summary>
/// Runs an IProjectWizard through the host of the calling wizard, with arguments built from the
/// directory and project name. It always returns null, and any projects are added through the
/// host's AddProjectFromFile.
/// </summary>
public class ProjectWizardAdapter<TInnerWizard> : WizardRunnerBase where TInnerWizard : class, IProjectWizard, new()
{
    private TInnerWizard innerWizard = new TInnerWizard();

    public override IVCProject DoRunWizardOrThrowException(IProjectWizard2 context, string localDirectory, string projectName)
    {
        innerWizard.Run(context.GetHost(), WizardRunnerBase.CreateWizardArguments(localDirectory, projectName));
        return null;
    }
}

/// <summary>
/// Joins DteWizard and ProjectWizardAdapter, so a wizard class only has to name its inner
/// IProjectWizard.
/// </summary>
public class AdaptedProjectWizardBase<TInnerWizard> : DteWizard<ProjectWizardAdapter<TInnerWizard>> where TInnerWizard : class, IProjectWizard, new()
{
}
