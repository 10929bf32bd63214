using System;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Wizard.Common;
using GardaTec.Abstractions;
using ZalmeZa.Documents;

/// <summary>
/// An abstract base for project wizards that create embedded projects
/// </summary>
public abstract class ProjectWizardBase3<_State> : IProjectWizard where _State : WizardState, new()
{
    /// <summary>
    /// Creates the settings of the new project stored in the given directory
    /// </summary>
    /// <returns></returns>
    protected abstract VisualGDBProjectSettings2 CreateProjectSettings(_State state, string projDir);

    /// <summary>
    /// Collects the user input for the new project
    /// </summary>
    /// <param name="state"></param>
    /// <param name="host"></param>
    /// <returns></returns>
    protected abstract bool? CollectUserInput(_State state, IProjectWizardHost host);

    /// <summary>
    /// The name of the wizard to be shown in the first step
    /// </summary>
    public virtual string Name => "Advanced Embedded Project";

    /// <summary>
    /// An icon for this wizard shown in the projects list
    /// </summary>
    public virtual Enum Icon => null;

    /// <summary>
    /// Default project (and project file) name 
    /// </summary>
    public virtual string DefaultProjectName => "EmbeddedProject";

    /// <summary>
    /// Runs the whole wizard; every refusal or cancel surfaces as OperationCanceledException rather
    /// than a return value.
    /// </summary>
    public void Run(IProjectWizardHost host, NewProjectRequest req)
    {
        // The edition check comes before any state is built, so an unsupported edition never
        // prompts the user or touches the disk.
        if (!EditionChecker.IsAvailable(EditionChecker.Edition.EmbeddedProjects, false))
        {
            Dialogs2.ShowError("Your edition of VisualGDB does not support embedded projects.");
            throw new OperationCanceledException();
        }
        host.ProvideGlobalComponent<ProjectWizardComponent>();


        _State state = new _State();
        string dir = Path.Combine(req.Location.FullPath, req.FinalName);
        string projectName = req.FinalName;
        state.VSProjectDirectory = dir;
        state.ProjectName = projectName;
        // An import request starts as a source-tree import; anything else starts as a migration,
        // which makes SourceDirectory the project directory.
        state.Kind = req.IsImport ? ProjectImportType.ImportAsSourceTree : ProjectImportType.MigrateAsAdvancedWizard;

        var src = CollectUserInput(state, host);
        // A null result (dialog closed) is treated the same as false.
        if (src != true)
            throw new OperationCanceledException();

        // The user may have moved the project directory while entering input; the file name still
        // comes from the request's final name.
        if (state.VSProjectDirectory != null)
            dir = state.VSProjectDirectory;
        Directory.CreateDirectory(dir);

        string vgdbProjFile = Path.Combine(dir, projectName + ".vgdbproj");
        // The settings file is saved before the project is opened, so the host always loads a file
        // that exists.
        CreateProjectSettings(state, dir).SaveAsOrThrow(vgdbProjFile, true);

        DocumentPath startup = default(DocumentPath);
        try
        {
            // A .cpp file is preferred over a .c file; if both are absent the project opens with
            // no startup document.
            string mainFile = Directory.GetFiles(state.SourceDirectory, "*.cpp").FirstOrDefault() ?? Directory.GetFiles(state.SourceDirectory, "*.c").FirstOrDefault();
            if (mainFile != null)
                startup = new DocumentPath(mainFile);
        }
        catch
        {
        }
        host.AddProjectFromFile(new DocumentPath(vgdbProjFile), startup);
    }
}
