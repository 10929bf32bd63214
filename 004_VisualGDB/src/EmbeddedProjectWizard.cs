/*
 * Runs a multi-page wizard that creates a new embedded CMake project or imports an existing one,
 * then writes the project to disk. Run builds the page controllers in order: project type (new
 * projects only), MCU selection, BSP sample and debug settings. Each page's ExportData handler
 * copies the user's choices into one shared EmbeddedProjectSettings object, and later pages'
 * ConfigurePage handlers read those choices back, so the page order matters. Once RunOrThrow
 * returns, CreateProject writes a .vgdbcmake file, finds a source file that defines main, and
 * registers the project with the host. AnalyzeImportableDirectory picks the translator provider
 * that best matches a folder being imported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardaTec.Abstractions;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.WPF.Wizards.Embedded;
using MeldeTia.Tools;
using VisualGDB.GUI.Portable.Wizards.Embedded;
using ZalmeZa.Documents;
using VisualGDB.Wizard.Portable.CMake.GUI;
using VisualGDB.Wizard.Portable.CMake;
using BSPEngine;
using System.Text.RegularExpressions;
using VisualGDB.Interfaces.Plugins;
using GalleRio;

[VisibleProjectWizard("wizards.embedded")]
public partial class EmbeddedProjectWizard : IProjectWizard, IImportingProjectWizard
{
    public string Name { get { return "Embedded C/C++ Project"; } }
    public Enum Icon { get { return NewItemTypeIcons.Embedded; } }
    public string DefaultProjectName { get { return "EmbeddedProject"; } }

    public EmbeddedProjectWizard(ProjectWizardConstructionContext ctx)
    {
    }

    public void Run(IProjectWizardHost host, NewProjectRequest request)
    {
        host.ProvideGlobalComponent<ProjectWizardComponent>();
        
        var prefs = ((IChunkFactory)host.Preferences).CreateChunk<EmbeddedProjectWizardPreferences>();
        var projectSettings = new EmbeddedProjectSettings { ProjectName = request.FinalName, Preferences = new WizardDeviceHistory() };
        var pages = new List<WizardPageController>();
        // An import uses the chosen location as it is, while a new project gets a subfolder named
        // after FinalName. For example, location C:\src with name Blink gives C:\src\Blink.
        string projectDirectory = request.IsImport ? request.Location.FullPath : Path.Combine(request.Location.FullPath, request.FinalName);

        PortableProjectTypePage.ModelImpl projectTypePage = null;
        // Imports skip the project-type page, so Standard, TestFramework and UseCPP are never set
        // by it and keep whatever EmbeddedProjectSettings starts with.
        if (request.IsImport)
        {
            projectSettings.ProjectType = EmbeddedProjectType.ImportCMake;
            projectSettings.ImportMode = true;
        }
        else
        {
            projectTypePage = new PortableProjectTypePage.ModelImpl(ObservableValueExtensions.AsBase<EmbeddedProjectWizardPreferences, ToolchainAwareWizardPreferences>(prefs), true);
            projectTypePage.ExportData += (c) =>
            {
                if (projectTypePage.NewProjectType == ProjectTypeKind.NewProjectType.StaticLibrary)
                    projectSettings.ProjectType = EmbeddedProjectType.NewStaticLibrary;
                else
                    projectSettings.ProjectType = EmbeddedProjectType.NewELF;
                projectSettings.Standard = projectTypePage.SelectedStandard;

                projectSettings.GenerateBin = projectTypePage.GenerateBin;
                projectSettings.GenerateHex = projectTypePage.GenerateHex;
                // A test framework is kept only for the UnitTest project type; for every other
                // type it is cleared to null.
                projectSettings.TestFramework = projectTypePage.NewProjectType == ProjectTypeKind.NewProjectType.UnitTest ? projectTypePage.SelectedTestFramework : null;
                // A null Standard gives null != false, which is true, so C++ is assumed unless a
                // standard explicitly has CPP false. Even then, a CPPOnly test framework turns C++
                // back on.
                projectSettings.UseCPP = projectSettings.Standard?.CPP != false || projectSettings.TestFramework?.CPPOnly == true;
            };
            pages.Add(projectTypePage);
        }

        var mcuSelectionController = new EmbeddedMCUSelectionPage(((IChunkFactory)host.Preferences).CreateChunk<EmbeddedProjectWizardPreferences>()).Controller;
        mcuSelectionController.ConfigurePage += (c) =>
        {
            // This runs on ConfigurePage rather than at construction, so it sees the Standard that
            // the type page's ExportData already stored.
            mcuSelectionController.InitializeFromTemplate(null, NewEmbeddedProjectSubsystem.CMake, projectSettings.Standard, null, projectDirectory, projectSettings.ProjectName, projectSettings.Preferences, projectSettings.PreferredDirName, request.ImportedLocationSummary as ImportedProjectSummary);
        };
        mcuSelectionController.ExportData += (c) => { projectSettings.MCUSettings = mcuSelectionController.MCUSettings; };
        mcuSelectionController.SuppressToolchainTesting = true;
        pages.Add(mcuSelectionController);

        var bspController = new EmbeddedBSPSamplePage().Controller;
        bspController.ConfigurePage += (c) =>
            {
                // The selected device's BSP; a null MCU gives no BSP and so no samples.
                bspController.ApplyState(projectSettings.MCUSettings.SelectedMCU?.BSP, projectSettings.MCUSettings.SelectedMCU, projectSettings.TestFramework);
            };

        bspController.ExportData += (c) =>
            {
                projectSettings.Source = bspController.SelectedSample;
                // The null-conditional yields null parameters when the page has no sample
                // controller.
                projectSettings.SampleSourceParams = bspController.BSPSampleController?.DictionaryForComputingDefaultValues;
                projectSettings.BSPSampleSource = bspController.SelectedVendorSample;
            };
        pages.Add(bspController);

        var debugController = new EmbeddedDebugSettingsPage().Controller;
        debugController.ConfigurePage += (c) => { debugController.ApplyState(projectSettings.MCUSettings.SelectedMCU, projectSettings.ProjectTemplate, null); };
        debugController.ExportData += (c) => { projectSettings.CustomDebugMethod = debugController.SelectedDebugMethod; };
        pages.Add(debugController);

        var controller = new WizardController("New Embedded Project", pages.ToArray(), host.GUIService, 900, 700);
        controller.WizardFinishing += (o, e) =>
        {
            // Complete runs before the MCU is recorded in the device history.
            projectSettings.Complete();
            projectSettings.Preferences.RecordUsage(projectSettings.MCUSettings.SelectedMCU, null);
        };
        controller.UpdatePageVisibility += (o, e) =>
        {
            // The BSP sample page is hidden whenever the smart configurator is in use or a project
            // is being imported.
            bspController.PageEnabled = !mcuSelectionController.UsingSmartConfigurator && !request.IsImport;
        };
        // Raising the event once here sets the page visibility before the wizard is first shown.
        controller.RaiseUpdatePageVisibilityEvent();

        controller.RunOrThrow();

        CreateProject(host, projectSettings, projectDirectory, request.FinalName);
    }

    /// <summary>
    /// The .vgdbcmake file is named from model.ProjectName, while projectName (the request's final
    /// name) is what gets passed to the model's generation steps.
    /// </summary>
    private void CreateProject(IProjectWizardHost host, EmbeddedProjectSettings model, string parentDir, string projectName)
    {
        Directory.CreateDirectory(parentDir);
        string projectFile = Path.Combine(parentDir, model.ProjectName + ".vgdbcmake");
        using (var projectData = new CMakeProjectWriter(projectFile, null))
        {
            EmbeddedProjectSettings.ProjectFileSet files = model.PopulateProjectData(projectData, parentDir, projectName, true);

            // A code sample is copied only when no smart-configurator translator was used and a
            // sample was chosen. The flag passed is true for a C-only project.
            if (model.MCUSettings.SmartConfiguratorResult.Translator == null && model.Source != null)
                model.SetCodeSample(projectData, parentDir, model.Source, !model.UseCPP, files.CreatedSourceDir);

            // EnsureNotNull lets a null list act as empty; files that are neither sources nor
            // headers are not added to any folder.
            foreach (var f in files.CreatedFiles.EnsureNotNull())
                if (CMakeProjectModel.IsSourceFile(f))
                    projectData.CategorizedFolders.Sources.AddFile(f, null, false);
                else if (CMakeProjectModel.IsHeaderFile(f))
                    projectData.CategorizedFolders.Headers.AddFile(f, null, false);


            var projectSettings = new VisualGDBProjectSettings2
            {
                Project = model.GetGlobalActivatedProject(parentDir),
                Build = model.GetBuildSettings(),
                Debug = model.CustomDebugMethod.Export(null)
            };

            string mainFile = null;
            try
            {
                // The regex matches "int", then spaces or tabs, then "main", optional blanks, and
                // "(". For example "int  main (void)" matches, but "void main()" does not. The
                // cheap Contains check skips most lines before the regex runs.
                Regex reMain = new Regex(@"int[ \t]+main[ \t]*\(");


                foreach (FlexibleFileReference src in projectData.Files)
                {
                    string path = Path.Combine(parentDir, src.ExpandedFullPath);
                    if (File.Exists(path))
                    {
                        // The loop never stops early, so if several files define main, the last
                        // one scanned wins.
                        foreach (var l in File.ReadAllLines(path))
                            if (l.Contains("main") && reMain.IsMatch(l))
                                mainFile = path;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is only logged; mainFile keeps whatever was found before it,
                // possibly null, and the project is still saved.
                Diagnostics2.Log.Error(ex, "failed to detect main file");
            }

            // Saving must come first, because AddProjectFromFile below reads SavedFileName.
            projectSettings.SaveAsOrThrow(projectFile, true);

            if(model.MCUSettings.SmartConfiguratorResult.Translator == null && !model.IsImport)
                model.CreateAdditionalProjectElements(parentDir, projectName, projectSettings, projectFile, projectData, files.AdditionalItems, false);
            host.AddProjectFromFile(new DocumentPath(projectSettings.SavedFileName), new DocumentPath(mainFile));
        }
    }

    public ImportableLocationSummary AnalyzeImportableDirectory(DocumentPath path)
    {
        int bestMatch = 0;
        BspEngine bestSample = null;
        ProjectMatchResult bestResult = default(ProjectMatchResult);

        foreach (BspEngine e in AppHost.TranslatorEngine.Providers)
        {
            var m = e.AnalyzeImportableDirectory(path.FullPath);
            // Only a strictly higher score replaces the best, so ties keep the earlier provider.
            // If no provider scores above zero, the summary carries a null engine and a default
            // result.
            if (m.SampleMatch > bestMatch)
            {
                bestMatch = m.SampleMatch;
                bestSample = e;
                bestResult = m;
            }
        }

        return new ImportedProjectSummary(path.FileName, ".vgdbcmake", bestSample, bestResult);
    }
}
