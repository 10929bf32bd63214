/*
 * Runs a multi-page wizard that creates an embedded project, then writes its files and build
 * configurations. Each wizard page copies its choices into one shared EmbeddedWizardState through
 * its ExportData handler. Just before the wizard finishes, BuildCompletionData derives system
 * variables, include directories and macros from that state, installing missing framework packages
 * if it has to. DoRunWizardOrThrowException then either writes a CMake project file directly, or
 * creates a project through the solution and fills it in. For the second path it saves the
 * embedded profile, imports or generates sources, and builds per-configuration settings through
 * AddAutomaticBuildConfiguration. Saving the profile may set
 * regenerateLocalBSPToMatchVisualGDBVersion, which OnSettingsFileCreated reads later, so the
 * profile must be saved before any configuration is created.
 */
namespace VisualGDB.Wizard.Embedded
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using BSPEngine;
    using ZalmeZa.Commands;
    using VisualGDB;
    using VisualGDB.Backend;
    using VisualGDB.Backend.NewToolchainEngine;
    using VisualGDB.Backend.Subsystems;
    using VisualGDB.Backend.Subsystems.Project;
    using VisualGDB.Backend.UserProjectTemplate;
    using VisualGDB.Common_GUI.WPF;
    using VisualGDB.TestEngine;
    using VisualGDB.WPF.Wizards.Embedded;
    using VisualGDB.Wizard.Linux;
    using VisualGDB.Wizard.Portable.Embedded;
    using VisualGDB.Wizard.Windows;
    using VisualGDB.Interfaces.Plugins;
    using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;
    using PreprocessorMacro = Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry.PreprocessorMacro;

    /// <summary>
    /// Wizard entry point exposed to COM under a fixed GUID. It builds on ProjectWizardBase2 and
    /// overrides its OnSettingsFileCreated hook.
    /// </summary>
    [ComVisible(true)]
    [Guid("42FCD847-A4F3-4E6F-AF81-22508CE5A751")]
    public class EmbeddedProjectWizardImpl : ProjectWizardBase2
    {
        /// <summary>
        /// Set by SaveEmbeddedProfileAndImportSources when the new profile uses the in-place BSP
        /// with the same BSP ID as the chosen template. OnSettingsFileCreated reads it afterwards.
        /// Nothing in this class clears it once it is set.
        /// </summary>
        bool regenerateLocalBSPToMatchVisualGDBVersion;

        /// <summary>
        /// Configuration updater for MSBuild projects. It runs the base update first, then overlays
        /// the compiler settings taken from an imported third-party project onto the configuration.
        /// </summary>
        class MSBuildWizardToolset : MSBuildSubsystem.ConfigurationUpdater
        {
            /// <summary>
            /// Property values passed to ToCompilerSettings together with the project directory
            /// when imported settings are converted.
            /// </summary>
            private readonly Dictionary<string, string> customProperties;
            /// <summary>
            /// When this is null, or has no configurations, UpdateRemoteBuild runs only the base
            /// update.
            /// </summary>
            public ImportedExternalProject importedProject; //Used to read MSBuild backend configuration

            public MSBuildWizardToolset(ManagedToolchain toolchain, CommandRunner2 expander, RemoteHostSettings host, BuildEnvironment customization, Dictionary<string, string> customProperties)
                : base(toolchain, expander, host, customization, false)
            {
                this.customProperties = customProperties;
            }

            /// <summary>
            /// Called per configuration; the imported settings are saved after the base update has
            /// run on the same configuration.
            /// </summary>
            public override void UpdateRemoteBuild(BuildTarget3 project, IVCConfiguration cfg)
            {
                base.UpdateRemoteBuild(project, cfg);
                // Directory of the project file, handed to ToCompilerSettings alongside the custom
                // properties.
                var prjDir = Path.GetDirectoryName(project.ProjectFilePath);

                if (importedProject?.Configurations != null)
                {
                    var cfgName = cfg.Name;
                    // A single imported configuration applies to every configuration whatever its
                    // name. With several, the name must match exactly. For example, imported
                    // "Debug" and "Release" map onto cfg "Debug" and "Release", while a cfg named
                    // "Test" gets nothing.
                    var cfgData = importedProject.Configurations.Length == 1 ? importedProject.Configurations[0] : importedProject.Configurations.FirstOrDefault(x => x.Name == cfgName);
                    // Nothing is saved when no imported configuration matched or the match has no
                    // settings.
                    if(cfgData?.Settings != null)
                        cfgData.Settings.ToCompilerSettings(customProperties, prjDir).Save(cfg);
                }
            }
        }

        /// <summary>
        /// Shows the wizard and generates the project. Cancellation and missing edition support are
        /// signalled by throwing OperationCanceledException. CMake projects are written straight to
        /// disk and return null; all other types return the new project's VC project.
        /// </summary>
        public override IVCProject DoRunWizardOrThrowException(IProjectWizard2 solution, string directory, string projectName)
        {
            // Checked before any wizard UI is shown, so an unsupported edition never gets to
            // collect input.
            if (!EditionChecker.IsAvailable(EditionChecker.Edition.EmbeddedProjects, false))
            {
                Dialogs2.ShowError("Your edition of VisualGDB does not support embedded projects.");
                throw new System.OperationCanceledException();
            }

            var wizardState = new EmbeddedWizardState();
            var form = CreateWizardForm(wizardState, directory, projectName);
            form.Icon = VisualGDB.Properties.Resources.hammer;
            form.HeaderIcon = VisualGDB.Properties.Resources.mainIcon;
            // Any dialog result other than OK counts as a cancel and aborts before anything is
            // written to disk.
            if(form.ShowDialog() != DialogResult.OK)
            {
                Telemetry.ReportEvent("ecancel");
                throw new OperationCanceledException();
            }
            Telemetry.ReportEvent("cembedded");

            // The type page may have redirected the project directory, for example to the folder
            // of an imported project, so this value replaces the directory the caller passed in.
            if (wizardState.VSProjectDirectory != null)
                directory = wizardState.VSProjectDirectory;

            bool useCMakeProjectSystem = wizardState.CMakeProjectSystemEnabled;
            // The CMake project system skips solution.CreateProject entirely and writes a
            // .vgdbcmake file in the project directory.
            if (useCMakeProjectSystem)
            {
                // The project file and embedded profile are written here, so the directory has to
                // exist first.
                Directory.CreateDirectory(directory);

                var projectPath = Path.Combine(directory, wizardState.ProjectNameBase + ".vgdbcmake");
                // The writer is disposed only after the project has been saved, finalized and
                // handed to the session for opening.
                using (var cfgCompletion = new CMakeProjectWriter(projectPath, null))
                {
                    var fileCat = SaveEmbeddedProfileAndImportSources(wizardState, cfgCompletion, directory, solution);

                    VisualGDBProjectSettings2 firstCfg = null;
                    // There is no VS configuration here, so a null configuration and debug=true
                    // produce a single settings object. The Makefile-only check in
                    // AddAutomaticBuildConfiguration does not fire when the configuration is null.
                    var settings = AddAutomaticBuildConfiguration(wizardState, cfgCompletion, null, true, directory, fileCat, ref firstCfg, null, wizardState.Completion.LastSystemVars);
                    // Must be saved before FinalizeGeneration and opening, because both rely on
                    // settings.SavedFileName.
                    settings.SaveAsOrThrow(projectPath, true);

                    // Passing a null project means no property-editing info is built in
                    // FinalizeGeneration.
                    FinalizeGeneration(null, cfgCompletion, settings);

                    // The solution is initialized without a directory. The saved file is then
                    // located and opened in the active session.
                    solution.Initialize(null);
                    solution.FindProject(settings.SavedFileName);
                    AppHost.ActionRunner.ActiveSession.TryStartOpening(settings.SavedFileName);
                }

                return null;
            }

            // MSBuild projects are created with a PlaceholderType2 argument; other project types
            // get null.
            var proj = solution.CreateProject(directory, wizardState.ProjectNameBase, wizardState.UseMSBuild ? new PlaceholderType2() : null);
            solution.Initialize(directory);

            // Makefile-based projects record the IDs and versions of the selected BSP and
            // toolchain packages in their own edit session, before the main edit below begins.
            if (!wizardState.UseMSBuild)
            {
                var bsp               = (wizardState.MCUSettings.SelectedMCU?.MCU).BSP.BSP;
                var defaultToolchain  = wizardState.MCUSettings.SelectedToolchain;
                using (var edit = proj.BeginEdit(null))
                    edit.SetPackageInformation(new ProjectPackageInformation() { BSP_ID = bsp.PackageID, BSP_VERSION = bsp.PackageVersion, ToolchainID = defaultToolchain.Key.ID, ToolchainVersion = defaultToolchain.Key.Version.ToString() });
            }

            // Order matters inside this edit. The profile and sources must be saved first, because
            // they produce fileCat and may set the regeneration flag. Only then are configurations
            // created, and finalization needs the first configuration's settings.
            using (var edit = proj.BeginEdit(null))
            {
                var fileCat = SaveEmbeddedProfileAndImportSources(wizardState, edit, directory, solution);
                var settings = CreateProjectConfigurations(wizardState, edit, fileCat, proj, directory, solution);
                FinalizeGeneration(proj, edit, settings);
            }

            return proj.VCProject;
        }

        /// <summary>
        /// Does nothing when no settings were produced. Otherwise it opens a temporary
        /// ProjectConfiguration over the settings and, if the configuration exposes a BspContext
        /// subsystem, lets it apply its project defaults.
        /// </summary>
        void FinalizeGeneration(BuildTarget3 proj, IProjectEditContext edit, VisualGDBProjectSettings2 settings)
        {
            if (settings != null)
            {
                // In the CMake path proj is null, so no property-editing info is passed.
                using (var vs = new ProjectConfiguration(settings, null, proj == null ? null : DebugInfoBuilder.GetPropertyEditingInfo(proj, false), false, null, ContextFlags.Default, null))
                {
                    var toolchainDefinition = vs.GetSubsystem<BspContext>(false);
                    if (toolchainDefinition != null)
                        toolchainDefinition.SetupProjectDefaults(proj, edit, false);
                }
            }
        }

        /// <summary>
        /// Maps a GCC standard name to the matching MSBuild option by searching the known language
        /// standards. For example, "gnu11" matches the entry whose CompilerOption is "-std=gnu11"
        /// and returns that entry's MSBuildOption. The first match wins, and null comes back when
        /// nothing matches.
        /// </summary>
        private static string GetMSBuildOptionFromCStandard(string cStd)
        {
            foreach (CLanguageStandard opt in KnownDataFiles.LanguageStandards.Value)
                if (opt.CompilerOption == "-std=" + cStd)
                    return opt.MSBuildOption;
            return null;
        }

        /// <summary>
        /// Works out which frameworks and framework properties the project uses, adds those
        /// required by a test framework, and saves the embedded profile next to the project. It
        /// then hands off to GenerateSettingsAndCategorizedFiles. The value it returns is the build
        /// configuration used later when settings are created.
        /// </summary>
        IBuildConfiguration SaveEmbeddedProfileAndImportSources(EmbeddedWizardState state, IProjectEditContext edit, string directory, IProjectWizard2 solution)
        {
            var completions = new List<PreprocessorMacro>();

            string[] frameworks = null;
            Dictionary<string, string> frameworkProps = null;

            // Sources are checked in priority order: an imported third-party project, then a CMake
            // import (which gets an empty, non-null list), then a selected sample, then a
            // template. If none applies, both values stay null.
            if (state.Imported3rdPartyProject != null)
            {
                frameworks = state.Imported3rdPartyProject.ReferencedFrameworks;
                frameworkProps = state.Imported3rdPartyProject.FrameworkConfiguration;
            }
            else if (state.ProjectType == EmbeddedProjectType.ImportCMake)
            {
                frameworks = new string[0];
                frameworkProps = new Dictionary<string, string>();
            }
            else if (state.SelectedSample?.Sample?.Sample != null)
            {
                frameworks = state.SelectedSample.Sample.Sample.RequiredFrameworks;
                frameworkProps = state.SelectedSample.FrameworkParameters;
            }
            else if (state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
            {
                frameworks = state.ProjectTemplate.Profile.ReferencedFrameworks;
                frameworkProps = PropertyDictionary.ReadPropertyDictionary(state.ProjectTemplate.Profile.FrameworkProperties);
            }

            ProjectBuildInfo frameworkSelection = null;

            // A test framework contributes its default property values from both its common and
            // embedded property lists to the profile, plus any embedded frameworks it requires.
            if (state.TestFrameworkObject != null)
            {
                var vTestFramework = state.TestFrameworkObject;
                var plist = new PropertyList();
                plist.Import(vTestFramework?.Common?.ConfigurableProperties);
                plist.Import(vTestFramework?.Embedded?.ConfigurableProperties);


                frameworkSelection = new ProjectBuildInfo()
                {
                    TestFrameworkID = state.TestFrameworkObject.ID,
                    TestFrameworkProperties = plist.GetDefaultPropertyValues(),
                };


                // Required entries may carry a version after '@' (see BuildCompletionData); only
                // the part before it is kept as the framework ID. The array is null when the test
                // framework lists no required frameworks.
                var testFrameworks = vTestFramework.Embedded.RequiredFrameworks?.Select(fw => KeyValueSplitter.GetPrefix(fw, '@', fw)).ToArray();

                // Test framework IDs are merged into whatever frameworks the sample, template or
                // import already chose, which may be null.
                frameworks = LoadedBSP.Combine(frameworks, testFrameworks);

                if (testFrameworks != null)
                {
                    if (frameworkProps == null)
                        frameworkProps = new Dictionary<string, string>();

                    // Lookup of every embedded framework available for the selected MCU's
                    // toolchain, keyed by framework ID.
                    var map = AppHost.BspManager.EnumerateEmbeddedFrameworks((state.MCUSettings.SelectedMCU?.MCU).BSP.Toolchain).ToDictionary(x => x.ID, x => x);

                    foreach (var reqFw in testFrameworks)
                    {
                        EmbeddedFramework fw;
                        // IDs not found in the map are skipped. Default values of the ones found
                        // overwrite any same-named property already taken from a sample or
                        // template.
                        if(map.TryGetValue(reqFw, out fw))
                        {
                            if(fw.ConfigurableProperties != null)
                                foreach (var dfltProp in fw.ConfigurableProperties.GetDefaultPropertyValues())
                                    frameworkProps[dfltProp.Key] = dfltProp.Value;
                        }
                    }
                }
            }

            // The profile combines the configured MCU with the frameworks, properties and test
            // framework selection gathered above.
            var msbuildSettings = BspContext.CreateProfileFromConfiguredMcu(state.MCUSettings.SelectedMCU, frameworks, frameworkProps, frameworkSelection);
            if (state.Imported3rdPartyProject != null)
                msbuildSettings.ImportedProject = ImportedProjectConverter.CreateProfile(directory, state.Imported3rdPartyProject);

            // For the in-place BSP, the template's BSP subdirectory is copied into the profile
            // only when the template's profile uses that same BSP ID. This also raises the flag
            // that makes OnSettingsFileCreated reapply include settings.
            if (msbuildSettings.BspID == "com.visualgdb.bsp.in-place" && state.ProjectTemplate != null)
            {
                if (state.ProjectTemplate?.Profile?.BspID == msbuildSettings.BspID)
                {
                    msbuildSettings.BSPSubdirectory = state.ProjectTemplate.Profile.BSPSubdirectory;
                    regenerateLocalBSPToMatchVisualGDBVersion = true;
                }
            }

            // The profile is written into the project directory under the file name that
            // MCUSettings provides.
            XmlTools.SaveObject(msbuildSettings, Path.Combine(directory, state.MCUSettings.GetEmbeddedProfileFileName()), PropertyEntry.EntryTypes);

            // Additional system variables of each framework in the selected sample are layered
            // over the wizard's system variables, replacing keys with the same name.
            var extraMacros = state.Completion.LastSystemVars;
            if(state.SelectedSample != null && state.SelectedSample.Frameworks != null)
                foreach (var fw in state.SelectedSample.Frameworks)
                    if(fw.AdditionalSystemVars != null)
                        foreach (var p in fw.AdditionalSystemVars)
                            extraMacros[p.Key] = p.Value;


            return GenerateSettingsAndCategorizedFiles(state, edit, directory, completions, extraMacros);
        }

        /// <summary>
        /// Creates the per-configuration settings through either the MSBuild or the Makefile setup
        /// path. Each path calls AddAutomaticBuildConfiguration once per configuration. The
        /// settings from the first call are kept in firstCfg and returned; the result is null if no
        /// call was made.
        /// </summary>
        VisualGDBProjectSettings2 CreateProjectConfigurations(EmbeddedWizardState state, IProjectEditContext edit, IBuildConfiguration fileCat, BuildTarget3 project, string directory, IProjectWizard2 solution)
        {
            VisualGDBProjectSettings2 firstCfg = null;
            var propertyValues = state.Completion.LastSystemVars;

            if (state.UseMSBuild)
            {
                var toolchain = state.MCUSettings.SelectedToolchain;
                var msbuildParams = default(BuildConfigurationOptions);
                // The updater gets a local command runner and expands imported settings with the
                // completion's system variables.
                var toolset = new MSBuildWizardToolset(toolchain, CommandRunner2.CreateLocal(), null, new BuildLogSink(), propertyValues);
                var mcu = state.MCUSettings.SelectedMCU?.MCU;
                // Forces the optimization reset only when the selected MCU's expanded definition
                // flags the minimal-optimization bug.
                toolset.ResetOptimization = mcu != null && mcu.ExpandedMCU?.Bugs?.RequiresMinimalOptimization == true;
                toolset.importedProject = state.Imported3rdPartyProject;
                msbuildParams.Updater = toolset;
                // An empty configuration type is used for everything except a new static library.
                // A template may change this below.
                msbuildParams.ConfigurationType = state.ProjectType != EmbeddedProjectType.NewStaticLibrary ? "" : "StaticLibrary";
                msbuildParams.LanguageStandard = state.CLanguageStandardFlags?.MSBuildOption;

                // Template projects take their configuration type from an MSBuild template. Target
                // types other than executable and static library leave the earlier value in place.
                if (state.ProjectType == EmbeddedProjectType.FromTemplate)
                {
                    if (state.ProjectTemplate?.BuildSettings is MSBuildSettingsTemplate template)
                    {
                        switch (template.ProjectType)
                        {
                            case ProjectTargetType.Executable:
                                msbuildParams.ConfigurationType = "";
                                break;
                            case ProjectTargetType.StaticLibrary:
                                msbuildParams.ConfigurationType = "StaticLibrary";
                                break;
                        }
                        msbuildParams.TemplateSettings = new MSBuildTemplateSettings(template);
                    }
                }

                // A sample's language standards override the page's choice only when they map to a
                // known MSBuild option. Its include directories and macros are expanded with the
                // system variables.
                if (state.ProjectType == EmbeddedProjectType.NewELF || state.ProjectType == EmbeddedProjectType.NewStaticLibrary)
                {
                    var sample = state.SelectedSample?.Sample?.Sample;
                    if (sample != null)
                    {
                        msbuildParams.LanguageStandard = GetMSBuildOptionFromCStandard(sample.CLanguageStandard) ?? msbuildParams.LanguageStandard;
                        msbuildParams.CPPLanguageStandard = GetMSBuildOptionFromCStandard(sample.CPPLanguageStandard) ?? msbuildParams.CPPLanguageStandard;
                        if (sample.AdditionalIncludeDirectories != null)
                            msbuildParams.IncludeDirectories = VariableHelper.ExpandVariables(sample.AdditionalIncludeDirectories, propertyValues);
                        if (sample.PreprocessorMacros != null)
                            msbuildParams.PreprocessorMacros = VariableHelper.ExpandVariables(sample.PreprocessorMacros, propertyValues);
                    }
                }

                // firstCfg is a captured local, so the first callback's result survives past the
                // call and is returned below. The empty ProjectEntry array is passed as
                // SetupMSBuild's last argument.
                SetupMSBuild(project, edit, (cfg, debug) => AddAutomaticBuildConfiguration(state, edit, cfg, debug, directory, fileCat, ref firstCfg, null, propertyValues), solution, msbuildParams, true, new ProjectEntry[0]);
            }
            else
            {
                // The Makefile path also passes each configuration's IntelliSense context (mscc),
                // which AddAutomaticBuildConfiguration fills with completion macros and include
                // directories.
                SetupProject(project, edit, (cfg, debug, mscc) => AddAutomaticBuildConfiguration(state, edit, cfg, debug, directory, fileCat, ref firstCfg, mscc, propertyValues), directory, state.ProjectNameBase, state.BuildIntelliSenseSetup(directory));
            }

            return firstCfg;
        }

        /// <summary>
        /// After the base handling, and only when the in-place BSP flag is set, reloads the
        /// Makefile configuration's code-completion context. It applies the include settings
        /// derived from the new settings file and writes the result back to that configuration.
        /// </summary>
        protected override void OnSettingsFileCreated(BuildTarget3 project, IProjectEditContext edit, IVCConfiguration configuration, VisualGDBProjectSettings2 settings)
        {
            base.OnSettingsFileCreated(project, edit, configuration, settings);
            if (regenerateLocalBSPToMatchVisualGDBVersion)
            {
                // Configurations that are not Makefile configurations are left untouched.
                var cfgMake = configuration as IMakeConfiguration;
                if (cfgMake != null)
                {
                    using (var msbuildCompletion = new ProjectConfiguration(settings, null, DebugInfoBuilder.GetPropertyEditingInfo(project, false), false, null, ContextFlags.Default, null))
                    {
                        // Warnings from applying the include settings are collected but not used.
                        var ccSetting = IConfigurationContext.Load(project.GetProjectDescriptor(cfgMake.NameIncludingPlatform, true), out var ccFile);
                        msbuildCompletion.ApplyIncludeSettings(ccSetting, out var warnings);
                        ccSetting.ApplyTo(project, cfgMake);
                    }
                }
            }
        }

        /// <summary>
        /// Imports or generates the source files for the chosen project type and returns the build
        /// configuration object. CMake imports return a CMakeProjectProvider. Custom-build imports,
        /// MSBuild projects of the listed types, and custom-build templates return null. Everything
        /// else gets a generated Makefile.
        /// </summary>
        IBuildConfiguration GenerateSettingsAndCategorizedFiles(EmbeddedWizardState state, IProjectEditContext edit, string directory, List<PreprocessorMacro> macros, Dictionary<string, string> propertyValues)
        {
            switch (state.ProjectType)
            {
                case EmbeddedProjectType.ImportWithCustomBuild:
                case EmbeddedProjectType.ImportCMake:
                {
                    // Scanned sources are merged unless the user chose not to import them;
                    // subdirectories are kept only in the ImportWithSubdirs mode.
                    if (state.AllSourceFiles != null && state.ImportedSourceMode != SourceImportMode.DoNotImport)
                        state.AllSourceFiles.MergeIntoEditableProject(edit, state.ImportedSourceMode == SourceImportMode.ImportWithSubdirs, false);
                    if (state.ProjectType == EmbeddedProjectType.ImportCMake)
                        return new CMakeProjectProvider(state.ImportSourceDir, state.CMakeImportSettings);
                    return null;
                }
                default:
                {
                    // The output name is the project name plus this extension; for example "blink"
                    // becomes "blink.a" for a static library and "blink.elf" otherwise.
                    string extension = state.ProjectType == EmbeddedProjectType.NewStaticLibrary ? ".a" : ".elf";

                    var sample = state.SelectedSample;

                    // A third-party import merges the converted virtual directory tree of the
                    // imported project, always keeping subdirectories.
                    if (state.ProjectType == EmbeddedProjectType.Imported3rdParty && state.Imported3rdPartyProject != null)
                        BspContext.ConvertVirtualDirectory(state.Imported3rdPartyProject.RootDirectory).MergeIntoEditableProject(edit, true, false);
                    else if (state.ProjectType == EmbeddedProjectType.ImportIntoNewMakefile)
                    {
                        bool withSubdirs = state.ImportedSourceMode == SourceImportMode.ImportWithSubdirs;
                        // When copying, the whole source tree is copied into the project directory
                        // and rescanned there, so the project refers to the copies rather than the
                        // originals.
                        if (state.CopyImportedSources)
                        {
                            Cleaner.CopyDirectoryTree(state.ImportSourceDir, directory, null);
                            WindowsWizardState.ScanSources(directory).MergeIntoEditableProject(edit, withSubdirs, false);
                        }
                        else
                            state.AllSourceFiles.MergeIntoEditableProject(edit, withSubdirs, false);
                    }
                    else
                    {
                        // A selected sample takes priority over a template. When there is neither,
                        // a single main file is generated from a built-in sample.
                        if (sample != null)
                            ImportSampleSourcesIntoProject(edit, directory, sample, !state.GenerateCPPFiles, propertyValues, state.Completion.TestPlatform);
                        else if (state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
                        {
                            // The template's package contents are extracted into the project
                            // directory before its virtual folders are mirrored into the project.
                            state.ProjectTemplate?.ExtractPackageContents(directory);
                            CopyVirtualFoldersToVSProject(edit.RootFolder, state.ProjectTemplate.RootVirtualFolder);
                        }
                        else
                        {
                            // For example, project "blink" with C++ generation enabled gets
                            // "blink.cpp". A static library uses main_lib.c as the content and an
                            // executable uses main_embedded.c, whatever the extension.
                            string mainFile = state.ProjectNameBase;
                            mainFile += state.GenerateCPPFiles ? ".cpp" : ".c";

                            if (state.ProjectType == EmbeddedProjectType.NewStaticLibrary)
                                ExtractSampleFile("main_lib.c", Path.Combine(directory, mainFile));
                            else
                                ExtractSampleFile("main_embedded.c", Path.Combine(directory, mainFile));
                            // The file is added by name only, so it is relative to the project
                            // directory.
                            edit.CategorizedFolders.Sources.AddFile(mainFile);
                        }
                    }
                    if (state.ProjectType == EmbeddedProjectType.NewELF || state.ProjectType == EmbeddedProjectType.NewStaticLibrary
                        || state.ProjectType == EmbeddedProjectType.Imported3rdParty || state.ProjectType == EmbeddedProjectType.ImportIntoNewMakefile
                        || state.ProjectType == EmbeddedProjectType.FromTemplate)
                    {
                        // These project types are built through MSBuild when it was chosen, so no
                        // Makefile is generated for them.
                        if (state.UseMSBuild)
                            return null; //We'll generate MSBuild settings instead
                    }

                    // A template with custom build settings also gets no Makefile.
                    if(state?.ProjectTemplate?.BuildSettings is CustomBuildSettingsTemplate)
                        return null;

                    // The Makefile, always named "Makefile", targets a static library or an
                    // executable according to the project type, with the bin, Intel HEX and
                    // multi-threaded options taken from the wizard.
                    return ConfigurationLocator.Get<MakeConfigurationKind>().GenerateMakefile(edit, directory, state.ProjectNameBase + extension, state.MCUSettings.SelectedMCU, state.ProjectType == EmbeddedProjectType.NewStaticLibrary ? ProjectTargetType.StaticLibrary : ProjectTargetType.Executable
                        , state.GenerateBin, state.GenerateIntelHex, state.MultiThreadedBuild, "Makefile");
                }
            }
        }

        /// <summary>
        /// Copies a sample's sources into the project directory and registers them in the project's
        /// categorized folders. It also copies the related test framework files, links BSP-provided
        /// sources in place, and copies any extra files the sample names. Paths are expanded with
        /// propertyValues throughout.
        /// </summary>
        internal static void ImportSampleSourcesIntoProject(IProjectEditContext project, string directory, ConfiguredSample sample, bool renameCToCPP, Dictionary<string, string> propertyValues, TestFrameworkDefinition.TestPlatform testPlat)
        {
            // Both lookups are keyed by full path and compare case-insensitively under the current
            // culture.
            var copiedBinaryFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
            var ignoredSourceFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);

            var ss = sample.Sample.Sample;
            SampleProjectCopier copier = null;

            // The copier exists only for samples that have a directory. Without one, only test
            // framework files, BSP sources and extra copied files are imported.
            if (sample.Sample.Directory != null)
            {
                if (ss.IgnoredFiles != null)
                    foreach (var ign in ss.IgnoredFiles)
                        ignoredSourceFiles[Path.Combine(sample.Sample.Directory, ign)] = true;

                if (ss.BinaryFiles != null)
                    foreach (var bin in ss.BinaryFiles)
                        copiedBinaryFiles[Path.Combine(sample.Sample.Directory, bin)] = true;

                ignoredSourceFiles[Path.Combine(sample.Sample.Directory, "sample.xml")] = true; //Never copy a sample descriptor

                //Copy source files
                copier = new SampleProjectCopier(propertyValues, sample.Parameters, copiedBinaryFiles, ignoredSourceFiles, VariableHelper.ExpandVariables(sample.Sample.Directory, propertyValues), directory)
                {
                    UpgradeToCPP = renameCToCPP,
                    DoNotUpgradeCToCpp = sample.Sample.Sample.DoNotUpgradeCToCpp,
                    TestPlatform = testPlat,
                    CopyAllFilesAsIs = sample.Sample.AllFilesCopiedAsIs,
                };
            }

            // Extra files come only from a related sample that is a TestFrameworkSample; otherwise
            // extraFiles is null.
            var testFramework = sample.Sample.RelatedTestSample as TestFrameworkDefinition.TestFrameworkSample;

            var extraFiles = testFramework?.Files;
            if (extraFiles != null)
            {
                var extraMacros = new Dictionary<string, string>();
                extraMacros["PROJECTNAME"] = "$$PROJECTNAME$$"; //Keep project name literally
                foreach (var src in extraFiles)
                {
                    // The source path keeps $$PROJECTNAME$$ literally so it still names the file
                    // on disk, while the target name substitutes the real project name. For
                    // example, "Tests$$PROJECTNAME$$.cpp" in project "blink" is read from the
                    // literal name and saved as "Testsblink.cpp".
                    var fullpath = VariableHelper.ExpandVariables(src, propertyValues, extraMacros);
                    var targetName = VariableHelper.ExpandVariables(src, propertyValues);
                    var dst = Path.Combine(directory, Path.GetFileName(targetName));
                    // Copied without overwrite, so the copy throws if a file of that name already
                    // exists in the project directory.
                    File.Copy(fullpath, dst);
                    project.CategorizedFolders.Sources.AddFile(Path.GetFileName(targetName));
                }
            }

            // The sample's own sources are copied unless the sample turns implicit copying off.
            if (!sample.Sample.NoImplicitCopy)
                copier?.CopySourcesToProject(project.CategorizedFolders, "");

            // Platform-specific sources are imported only when a test platform was configured.
            if (testPlat != null)
                copier?.ImportSourcesForPlatform();

            // BSP sources are referenced where they are, not copied, under a virtual folder in the
            // Sources category.
            if(ss.AdditionalSourcesFromBSP != null)
                ImportBSPSourcesFor(ss.AdditionalSourcesFromBSP, project.CategorizedFolders.Sources, propertyValues, directory);

            if (ss.AdditionalSourcesToCopy != null)
            {
                foreach (var src in ss.AdditionalSourcesToCopy)
                {
                    var inSource = VariableHelper.ExpandVariables(src.SourcePath, propertyValues);
                    // The target defaults to the source file's name and may include
                    // subdirectories, which are created before the copy. An existing file is
                    // overwritten.
                    var outPath = Path.Combine(directory, VariableHelper.ExpandVariables(src.TargetFileName ?? Path.GetFileName(inSource), propertyValues));
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    File.Copy(inSource, outPath, true);

                    if (!src.DoNotAddToSolutionExplorer)
                    {
                        // Files ending in .h or .hpp, in any case, go to Headers; everything else
                        // goes to Sources. Paths are stored relative to the project directory.
                        var ext = Path.GetExtension(outPath).ToLower();
                        if (ext == ".h" || ext == ".hpp")
                            project.CategorizedFolders.Headers.AddFile(NativePath.GetRelativePath2(directory, outPath, false));
                        else
                            project.CategorizedFolders.Sources.AddFile(NativePath.GetRelativePath2(directory, outPath, false));
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors a virtual source directory as nested project folders. A folder without a name is
        /// called "Shared sources". Files are added by their expanded path relative to baseDir, and
        /// subdirectories are handled by recursion.
        /// </summary>
        static void ImportBSPSourcesFor(VirtualSourceDir cfg, GalleRio.IProjectFolderEditContext target, Dictionary<string, string> propertyValues, string baseDir)
        {
            var dir = target.AddFolder(cfg.Name ?? "Shared sources");
            if (cfg.Files != null)
            {
                foreach (var s in cfg.Files)
                {
                    var path = VariableHelper.ExpandVariables(s, propertyValues);
                    dir.AddFile(NativePath.GetRelativePath2(baseDir, path, false));
                }
            }

            if(cfg.Subdirs != null)
                foreach (var s in cfg.Subdirs)
                    ImportBSPSourcesFor(s, dir, propertyValues, baseDir);
        }

        /// <summary>
        /// Produces the settings for one configuration, or for the single CMake configuration when
        /// botCfg is null. When a build configuration object is present, it merges the MCU tool
        /// flags with debug or release flags, sample overrides and imported project flags, and asks
        /// that object for build settings. It also fills the IntelliSense context if there is one
        /// and records the first settings produced in firstCfg.
        /// </summary>
        VisualGDBProjectSettings2 AddAutomaticBuildConfiguration(EmbeddedWizardState state, IProjectEditContext proj, IVCConfiguration botCfg, bool debug, string baseDir, IBuildConfiguration fileCat,ref VisualGDBProjectSettings2 firstCfg, IConfigurationContext mscc, Dictionary<string, string> propertyValues)
        {
            var tbbSettings = state.GenerateProjectSettings(botCfg, debug, baseDir, state.ProjectNameBase);
            if (fileCat != null)
            {
                // A non-null configuration must be a Makefile configuration, because fileCat
                // receives it cast to IMakeConfiguration.
                if (botCfg != null && !(botCfg is IMakeConfiguration))
                    throw new Exception("External build systems can only be used with Makefile configurations");

                // For example, a debug configuration merges the MCU's ToolFlags with DebugFlags; a
                // release one merges them with ReleaseFlags.
                var baseFlags = debug ? state.MCUSettings.ToolFlags.Merge(DebugFlags) : state.MCUSettings.ToolFlags.Merge(ReleaseFlags);

                var sdl = state.SelectedSample?.Sample?.Sample;
                // A sample standard is appended to the existing flags. For example, "c11" adds "
                // -std=c11" to CFLAGS, and the C++ standard goes to CXXFLAGS the same way.
                if(sdl != null && sdl.CLanguageStandard != null)
                    baseFlags.CFLAGS = baseFlags.CFLAGS + " -std=" + sdl.CLanguageStandard;
                if (sdl != null && sdl.CPPLanguageStandard != null)
                    baseFlags.CXXFLAGS = baseFlags.CXXFLAGS + " -std=" + sdl.CPPLanguageStandard;
                if (sdl?.AdditionalIncludeDirectories != null)
                    baseFlags.IncludeDirectories = LoadedBSP.Combine(baseFlags.IncludeDirectories, VariableHelper.ExpandVariables(sdl.AdditionalIncludeDirectories, propertyValues));
                if (sdl?.PreprocessorMacros != null)
                    baseFlags.PreprocessorMacros = LoadedBSP.Combine(baseFlags.PreprocessorMacros, VariableHelper.ExpandVariables(sdl.PreprocessorMacros, propertyValues));


                if (state.Imported3rdPartyProject != null)
                {
                    ImportedExternalProject.InvariantProjectBuildSettings ipbs = null;
                    // With several imported configurations the one matching botCfg by name is
                    // used; without botCfg no imported settings apply.
                    if (state.Imported3rdPartyProject.Configurations?.Length == 1)
                        ipbs = state.Imported3rdPartyProject.Configurations[0].Settings;
                    else
                        ipbs = state.Imported3rdPartyProject.Configurations?.FirstOrDefault(x => botCfg != null && x.Name == botCfg.Name)?.Settings;

                    // Imported flags are merged on top of the base, debug or release, and sample
                    // flags.
                    if (ipbs != null)
                        baseFlags = baseFlags.Merge(ImportedProjectConverter.GetToolFlags(ipbs, propertyValues, baseDir, true));
                }

                var tlc = state.MCUSettings.SelectedToolchain;
                // When botCfg is null the cast yields null, which is what the CMake path passes
                // on.
                tbbSettings.Build = fileCat.CreateBuildSettings(proj, (IMakeConfiguration)botCfg, debug, tlc, baseFlags, state.MCUSettings.ToolchainTestResult, ToolchainType.Embedded, null, mscc, null, null);
            }

            // mscc is supplied only through the SetupProject path. It receives the completion
            // macros, host standard header directories and the first imported configuration's
            // include directories and macros.
            if (mscc != null)
            {
                mscc.Macros.AddRange(state.Completion.PreprocessorMacros);
                mscc.IncludeDirs.AddRange(state.Completion.HostStandardHeaders.Select(x => x.sourceDir));
                // Only the first imported configuration feeds IntelliSense, whichever build
                // configuration is being set up.
                var first3rdPartyCfg = state.Imported3rdPartyProject?.Configurations?.FirstOrDefault();

                if (first3rdPartyCfg?.Settings?.IncludeDirectories != null)
                {
                    // Include directories are expanded and stored relative to baseDir.
                    var dirs = first3rdPartyCfg.Settings.IncludeDirectories.Select(x => NativePath.GetRelativePath2(baseDir, VariableHelper.ExpandVariables(x, propertyValues), false)).ToArray();
                    mscc.IncludeDirs.AddRange(dirs);
                }

                if (first3rdPartyCfg?.Settings?.PreprocessorMacros != null)
                {
                    // Macros are expanded, then parsed from their A=B form.
                    var macros = first3rdPartyCfg.Settings.PreprocessorMacros.Select(x => PreprocessorMacro.FromAEqualsBForm(VariableHelper.ExpandVariables(x, propertyValues), false)).ToArray();
                    mscc.Macros.AddRange(macros);
                }
            }

            // Only the first call of a run sets this, so later configurations never replace it.
            if (firstCfg == null)
                firstCfg = tbbSettings;

            // Template projects also carry the template's file transformations into each
            // configuration's settings.
            if (state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
                ConfigureFileTransformations(tbbSettings, state.ProjectTemplate);

            return tbbSettings;
        }

        /// <summary>
        /// Builds the wizard form. Every page's ExportData writes its choices into state, and
        /// LoadData handlers read state as earlier pages left it. Pages therefore depend on the
        /// type and MCU pages exporting first.
        /// </summary>
        private ConfigurationWizardForm CreateWizardForm(EmbeddedWizardState state, string vsProjectDir, string projectNameBase)
        {
            // These defaults hold until the type page's export, which may replace them for
            // imported third-party projects.
            state.VSProjectDirectory = vsProjectDir;
            state.ProjectNameBase = projectNameBase;
            var typePage = new EmbeddedProjectTypePage(projectNameBase).Controller;
            // Copies all type-page choices into state when the user leaves that page.
            typePage.ExportData += d =>
            {
                state.ProjectType = typePage.ProjectType;
                state.CMakeProjectSystemEnabled = typePage.UseAdvancedCMake;
                state.UseMSBuild = typePage.UseMSBuild;
                state.CLanguageStandardFlags = typePage.SelectedLanguageStandard;
                state.GenerateBin = typePage.GenerateBin;
                state.GenerateIntelHex = typePage.GenerateHex;
                state.GenerateCPPFiles = typePage.EffectiveGenerateCPP;
                state.CopyImportedSources = typePage.CopyImportedFiles;
                state.MultiThreadedBuild = typePage.MultiThreadedBuild;
                state.ProjectTemplate = typePage.ProjectTemplate;
                state.TestFrameworkObject = typePage.TestFrameworkObject;
                state.Imported3rdPartyProject = typePage.ImportedProject;
                // For a third-party import, the project can be moved into the imported project's
                // directory and renamed after the imported project. The name falls back to the
                // original file name when no project name is known; otherwise the original values
                // are restored.
                if (state.Imported3rdPartyProject != null && state.ProjectType == EmbeddedProjectType.Imported3rdParty)
                {
                    if (typePage.MoveImportedProject)
                        state.VSProjectDirectory = Path.GetDirectoryName(state.Imported3rdPartyProject.OriginalProjectFile);
                    else
                        state.VSProjectDirectory = vsProjectDir;

                    if (typePage.RenameImportedProject)
                        state.ProjectNameBase = state.Imported3rdPartyProject.ProjectName ?? Path.GetFileNameWithoutExtension(state.Imported3rdPartyProject.OriginalProjectFile);
                    else
                        state.ProjectNameBase = projectNameBase;
                }
            };

            var mcuPage = new EmbeddedMCUPage();
            // The MCU page is configured from the template, MSBuild choice, language standard and
            // imported project that the type page exported.
            mcuPage.LoadData += p => mcuPage.Configure(state.ProjectTemplate, state.UseMSBuild, state.CLanguageStandardFlags, state.Imported3rdPartyProject, state.VSProjectDirectory);
            mcuPage.ExportData += p => state.MCUSettings = mcuPage.Settings;

            var importPage = new ImportProjectStatsPage();
            importPage.ExportData += p =>
            {
                state.ImportedSourceMode = importPage.SourceMode;
                state.ImportSourceDir = importPage.ImportCodeFrom;
            };

            var buildCommandsPage = new CustomBuildCommandsPage(false);
            // Build commands are set up from the toolchain picked on the MCU page and the source
            // directory from the import page.
            buildCommandsPage.LoadData += p => buildCommandsPage.Configure(state.MCUSettings.SelectedToolchain, state.ImportSourceDir);
            buildCommandsPage.ExportData += p =>
            {
                state.ImportBuildCommand = buildCommandsPage.BuildCommand;
                state.ImportCleanCommand = buildCommandsPage.CleanCommand;
                state.ImportedExecutableToDebug = buildCommandsPage.ExecutableToDebug;
                state.BuildDirectory = buildCommandsPage.BuildDirectory;
            };

            var sampleSelector = new EmbeddedSampleSelectionPage();
            // Samples are loaded for the selected MCU's BSP, or with no BSP when no MCU is
            // selected, and are filtered with the chosen test framework.
            sampleSelector.LoadData += p => sampleSelector.LoadSamples(state.MCUSettings.SelectedMCU == null ? null : (state.MCUSettings.SelectedMCU?.MCU).BSP, state.MCUSettings.SelectedMCU, state.TestFrameworkObject);
            sampleSelector.ExportData += p =>
            {
                state.SelectedSample = sampleSelector.SelectedSample;
                state.SelectedVendorSample = sampleSelector.SelectedVendorSample;
            };

            var debugMethodPage = new EmbeddedDebugTargetSelectorPage();
            debugMethodPage.LoadData += p => debugMethodPage.Configure(state.MCUSettings.SelectedMCU, state.ProjectTemplate);
            debugMethodPage.ExportData += p => state.SelectedDebugMethod = debugMethodPage.ChosenTarget;

            var toolchainPage = new ExternalBuildControllerPage();
            // The external build controller page receives the computed toolchain and target MCU,
            // plus whether the CMake project system is enabled.
            toolchainPage.LoadData += p =>
            {
                toolchainPage.Configure(state.MCUSettings.SelectedToolchain?.ComputedToolchain, state.VSProjectDirectory,
                    null, null, null, null, state.CMakeProjectSystemEnabled);
                toolchainPage.TargetMCU = state.MCUSettings.SelectedMCU;
            };
            toolchainPage.ExportData += p =>
            {
                state.ImportedSourceMode = toolchainPage.ImportSourceMode;
                state.ImportSourceDir = toolchainPage.ImportSourceDir;
                state.CMakeImportSettings = toolchainPage.CMakeSettings;

                // Toolchain info gathered on this page replaces the raw specs of the existing
                // toolchain test result. Nothing changes if either side is missing.
                if(state.MCUSettings.ToolchainTestResult != null && toolchainPage.ToolchainInfo != null)
                    state.MCUSettings.ToolchainTestResult.RawSpecs = toolchainPage.ToolchainInfo;
            };

            var customBuildSettings = new CustomBuildSettingsPage();
            // This page and the MSBuild properties page both save into the same
            // state.AdvancedSettings field by reference.
            customBuildSettings.ExportData += p => customBuildSettings.SaveTo(ref state.AdvancedSettings);

            var msBuildSettings = new MSBuildCustomPropertiesPage();
            msBuildSettings.ExportData += p => msBuildSettings.SaveTo(ref state.AdvancedSettings);

            // Pages appear in this order, and PageSwitching hides those that do not apply.
            var wizCtl = new ConfigurationWizardForm("New Embedded Project", new IWizardPage[] { new WPFWizardPageAdapter(typePage), mcuPage, importPage, buildCommandsPage, sampleSelector, toolchainPage, debugMethodPage, customBuildSettings, msBuildSettings })
            {
                HelpHandler = Dialogs2.ShowHelp,
            };

            // Completion data is computed just before finishing; an exception thrown here, such as
            // a failed package install, propagates out of the wizard.
            wizCtl.BeforeFinish += (s, x) => state.Completion = BuildCompletionData(state);
            // Visibility is recomputed on every page switch from the type page's live values
            // rather than from state. For example, a new static library hides both the debug
            // method page and the MSBuild properties page.
            wizCtl.PageSwitching += (s, x) =>
            {
                customBuildSettings.Visible = typePage.EnableAdvancedPages && !(typePage.ProjectType == EmbeddedProjectType.FromTemplate);
                msBuildSettings.Visible = typePage.EnableAdvancedPages && typePage.ProjectType != EmbeddedProjectType.NewStaticLibrary && !(typePage.ProjectType == EmbeddedProjectType.FromTemplate);

                importPage.Visible = typePage.ProjectType == EmbeddedProjectType.ImportWithCustomBuild || typePage.ProjectType == EmbeddedProjectType.ImportIntoNewMakefile;
                toolchainPage.Visible = typePage.ProjectType == EmbeddedProjectType.ImportCMake;
                buildCommandsPage.Visible = typePage.ProjectType == EmbeddedProjectType.ImportWithCustomBuild;
                debugMethodPage.Visible = !(typePage.ProjectType == EmbeddedProjectType.NewStaticLibrary);

                sampleSelector.Visible = typePage.RadioButtons.NewProject;
            };

            wizCtl.Initialize();
            return wizCtl;
        }

        /// <summary>
        /// Derives the completion data used for generation: system variables, framework include
        /// directories and macros, conditional BSP flags and the test platform. On the way it
        /// resolves a template's test framework and installs missing framework packages.
        /// </summary>
        private EmbeddedCompletionData BuildCompletionData(EmbeddedWizardState state)
        {
            if (state.ProjectType == EmbeddedProjectType.FromTemplate)
            {
                // A template that names a test framework the user did not pick gets it resolved
                // from the installed frameworks by ID. If none matches, an exception is thrown.
                if (state.ProjectTemplate?.Profile?.TestFrameworkID != null && state.TestFrameworkObject == null)
                {
                    var matchingFramework = AppHost.InstalledTestFrameworks().FirstOrDefault(x => x.Key.ID == state.ProjectTemplate.Profile.TestFrameworkID);
                    if (matchingFramework.Key == null)
                        throw new Exception("Unknown test framework: " + state.ProjectTemplate.Profile.TestFrameworkID);
                    state.TestFrameworkObject = matchingFramework.Key;
                }
                
            }

            // Configuration entries of a selected vendor sample overwrite the matching keys in the
            // selected MCU's configuration.
            var vendorSampleConfig = state.SelectedVendorSample?.Configuration.MCUConfiguration?.Entries;
            if (vendorSampleConfig != null)
                foreach (var kv in (state.SelectedVendorSample?.Configuration.MCUConfiguration?.Entries))
                    state.MCUSettings.SelectedMCU.Configuration[kv.Key] = kv.Value;

            // Every framework the test framework requires must exist for the MCU's toolchain at a
            // sufficient version; any that do not are looked up and installed from the package
            // catalog.
            if (state.TestFrameworkObject?.Embedded?.RequiredFrameworks?.Length > 0)
            {
                var frameworkMap = AppHost.BspManager.EnumerateEmbeddedFrameworks((state.MCUSettings.SelectedMCU?.MCU).BSP.Toolchain).ToDictionary(x => x.ID, x => x);
                bool requiresFreshPackageList = false;
                var missingFrameworks = new Dictionary<string, bool>(); //True=resolved
                foreach (var fw in state.TestFrameworkObject.Embedded.RequiredFrameworks)
                {
                    var spl = KeyValueSplitter.SplitAtNearestSeparator(fw, '@', fw, null);
                    if (!frameworkMap.TryGetValue(spl.Key, out var objFW))
                        missingFrameworks[spl.Key] = false;
                    else if (spl.Value != null)
                    {
                        if (VersionComparer.Compare(objFW.RelatedEFP?.Package?.PackageVersion, spl.Value, false) < 0)
                        {
                            missingFrameworks[spl.Key] = false;
                            requiresFreshPackageList = true;
                        }
                    }
                }

                // At most two passes. The first uses the cached catalog unless an outdated version
                // forced a refresh; the second always refreshes. Entries resolved in the first
                // pass stay resolved.
                if (missingFrameworks.Count > 0)
                    for (int retry = 0; retry < 2; retry++) //Forcefully re-download package list on second retry
                    {
                        var packages = PackageCatalogProvider.GetCatalog(requiresFreshPackageList || retry == 1, PackageCatalogProvider.CatalogSource.Cached);
                        var toInstall = new Dictionary<DownloadablePackageCatalog.EFPSummary, bool>();
                        if (packages?.Packages != null)
                            foreach (var p in packages.Packages)
                                if (p is DownloadablePackageCatalog.EFPSummary efp && efp.Frameworks != null)
                                    foreach (var fw in efp.Frameworks)
                                        if (missingFrameworks.ContainsKey(fw.ID ?? ""))
                                        {
                                            missingFrameworks[fw.ID] = true;
                                            toInstall[efp] = true;
                                        }

                        // Unresolved frameworks on the first pass lead to the refreshed second
                        // pass; on the second pass the first unresolved ID is reported in an
                        // exception.
                        if (missingFrameworks.Values.Contains(false))
                        {
                            if (retry != 0)
                            {
                                var first = missingFrameworks.FirstOrDefault(x => !x.Value);
                                throw new Exception("Don't know how to install " + first.Key);
                            }
                        }
                        else
                        {
                            // With everything resolved, each catalog package that provides a
                            // missing framework is installed once. If nothing gets installed an
                            // exception is thrown; otherwise the host is reset and the loop ends.
                            var jobs = toInstall.Keys.Select(x => x.ToInstallationJob()).ToList();
                            var installed = PackageInstaller.InstallPackages(jobs, false);
                            if (installed.Count == 0)
                                throw new Exception("Package download failed");
                            else
                            {
                                AppHost.Reset2();
                                break;
                            }
                        }
                    }
            }

            IEnumerable<EmbeddedFramework> effectiveFrameworks = null;
            Dictionary<string, string> effectiveFrameworkProperties = null;
            BspContext.FrameworkExpander expander = null;
            // A sample's frameworks take precedence over a template's, which are expanded for the
            // selected MCU. The expander is created lazily and shared with the test framework step
            // below.
            if (state.SelectedSample?.Frameworks != null)
            {
                effectiveFrameworks = state.SelectedSample.Frameworks;
                effectiveFrameworkProperties = state.SelectedSample.FrameworkParameters;
            }
            else if (state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
            {
                if (expander == null)
                    expander = new BspContext.FrameworkExpander(state.MCUSettings.SelectedMCU);
                effectiveFrameworks = expander.GetFrameworks(state.ProjectTemplate.Profile.ReferencedFrameworks);
                effectiveFrameworkProperties = PropertyDictionary.ReadPropertyDictionary(state.ProjectTemplate.Profile.FrameworkProperties);
            }

            if (state.TestFrameworkObject?.Embedded?.RequiredFrameworks != null)
            {
                if (expander == null)
                    expander = new BspContext.FrameworkExpander(state.MCUSettings.SelectedMCU);
                // Test framework frameworks are appended to those chosen above, with version
                // suffixes removed and duplicates dropped.
                effectiveFrameworks = ArrayComparer.ChainSequences(new IEnumerable<EmbeddedFramework>[] { effectiveFrameworks, expander.GetFrameworks(state.TestFrameworkObject?.Embedded?.RequiredFrameworks.Select(x => KeyValueSplitter.GetPrefix(x, '@', x))) }).Distinct().ToArray();
            }


            var completion = new EmbeddedCompletionData();
            // System variables start from the MCU's build system dictionary, or empty when no MCU
            // is selected, and always include the project name under two keys.
            var mcuStaticConfig = state.MCUSettings.SelectedMCU != null ? state.MCUSettings.SelectedMCU.BuildSystemDictionary(AppHost.BspManager.Directories) : new Dictionary<string, string>();
            mcuStaticConfig["SYS:PRJWIZARD:PROJECTNAMEBASE"] = state.ProjectNameBase;
            mcuStaticConfig["PROJECTNAME"] = state.ProjectNameBase;
            // The vendor sample directory is the BSP directory combined with the relative path,
            // using forward slashes.
            if ((state.MCUSettings.SelectedMCU?.MCU)?.BSP?.BSP?.VendorSampleDirectoryPath != null)
                mcuStaticConfig["SYS:VSAMPLE_DIR"] = Path.Combine((state.MCUSettings.SelectedMCU?.MCU).BSP.Directory, (state.MCUSettings.SelectedMCU?.MCU)?.BSP?.BSP?.VendorSampleDirectoryPath).Replace('\\', '/');
            completion.LastSystemVars = mcuStaticConfig;
            if (effectiveFrameworks != null)
            {
                // Each framework's include directories and macros are appended using these
                // variables and the framework properties.
                foreach (var fw in effectiveFrameworks)
                    completion.Append(fw.AdditionalIncludeDirs, fw.AdditionalPreprocessorMacros, mcuStaticConfig, effectiveFrameworkProperties);
                // Conditional BSP flags are added only when their condition holds for the
                // variables, properties and the lookup map of the effective frameworks.
                if((state.MCUSettings.SelectedMCU?.MCU).BSP.BSP.ConditionalFlags != null)
                {
                    var fwMap = BspContext.BuildLookupMap(effectiveFrameworks);
                    foreach (var cf in (state.MCUSettings.SelectedMCU?.MCU).BSP.BSP.ConditionalFlags)
                        if (cf.FlagCondition.IsTrue(mcuStaticConfig, effectiveFrameworkProperties, fwMap))
                            completion.Append(cf.Flags?.IncludeDirectories, cf.Flags?.PreprocessorMacros, mcuStaticConfig, effectiveFrameworkProperties);
                }
            }

            // The test platform, when one is created, contributes its own include directories and
            // macros as well.
            completion.TestPlatform = TestFrameworkSettings.CreateConfiguration(state.TestFrameworkObject, ToolchainType.Embedded);
            if (completion.TestPlatform != null)
                completion.Append(completion.TestPlatform.AdditionalIncludeDirs, completion.TestPlatform.AdditionalPreprocessorMacros, mcuStaticConfig, effectiveFrameworkProperties);
            return completion;
        }
    }
}
