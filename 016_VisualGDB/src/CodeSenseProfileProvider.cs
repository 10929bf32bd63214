/*
 * Decides whether and how a Visual Studio C/C++ project gets a code-sense profile, builds that
 * profile, and serves later edits to the project's settings file. CreateSelection inspects the
 * project configuration and loads the settings file into a ProfileSelection. BuildCodeSenseProfile
 * then either builds a full profile through a ProjectConfiguration context or, for the two
 * Android-related kinds, takes a fallback path. In both, a marker define and any user flags are
 * added to the C and C++ defaults. The fallback path stores the settings file path in
 * ProviderSpecificTag, which HasSettingsFile checks before CreateSettingsAccessor returns a
 * ProjectSettingsAccessor. That accessor lazily opens the settings file and handles
 * include-directory discovery, remote header mapping, fix suggestions and missing-symbol lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using VisualGDB;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;
using static VisualGDB.Backend.KnownHeaderCollection;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;
using AutoDiscoveredDirectory = GalleRio.CppEngine.AutoDiscoveredDirectory;
using DiscoveredHeaderDirectoryAddContext = GalleRio.CppEngine.DiscoveredHeaderDirectoryAddContext;
using SuggestedConfigurationChange = GalleRio.CppEngine.SuggestedConfigurationChange;
using MissingSymbolFix = GalleRio.CppEngine.MissingSymbolFix;

public partial class CodeSenseProfileProvider
{
    /// <summary>
    /// Used only to obtain the add-in services at the start of CreateSelection.
    /// </summary>
    private ServiceHost host;

    internal CodeSenseProfileProvider(ServiceHost host)
    {
        this.host = host;
    }

    /// <summary>
    /// Returns default(ProfileSelection), whose Kind is None, when no profile applies. The three
    /// outcomes are: a makefile configuration pointing at a .vgdbsettings file (Kind stays
    /// DefaultProfile); an Android platform or application (returned early, with no Settings); or
    /// an MSBuild configuration naming a settings file (NativeProfile). A missing settings file
    /// throws instead of returning None.
    /// </summary>
    public ProfileSelection CreateSelection(object vsProject, string configurationName, ICppLanguageService languageService)
    {
        EnvDTE.Project project = vsProject as EnvDTE.Project;
        if (project == null)
        {
            throw new ArgumentException("Unexpected project object type");
        }
        // A null service object is turned into an exception rather than a None result, so callers
        // must expect either outcome.
        var services = this.host.GetServices(false) ?? throw new Exception("Failed to create add-in instance");
        IProjectInfo projectInfo = services.WrapProject(project, true);
        ConfigurationBase configuration = projectInfo.GetConfiguration(ConfigurationIdentifier.Parse(configurationName), true);
        IVCConfiguration vcConfiguration = configuration.Configuration;
        ProfileSelection selection = new ProfileSelection();
        selection.Configuration = configuration;
        selection.Project = projectInfo;
        // DefaultProfile is the starting kind, and only the non-makefile branch changes it;
        // makefile selections keep it.
        selection.Kind = ProfileKind.DefaultProfile;
        string settingsFile;
        if (vcConfiguration is IMakeConfiguration && vcConfiguration.IsMakefileConfiguration)
        {
            string mainExecutable = (vcConfiguration as IMakeConfiguration).MainExecutable;
            // The suffix test runs on the raw MainExecutable text before macros are expanded,
            // ignoring case. A makefile configuration whose main executable is an ordinary binary
            // yields None.
            if (!mainExecutable.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase))
            {
                return default(ProfileSelection);
            }
            settingsFile = vcConfiguration.ExpandMacros(mainExecutable);
        }
        else
        {
            string name = vcConfiguration.NameIncludingPlatform;
            // The platform check is case-sensitive and needs the pipe. For example,
            // "Debug|Android" matches but "Debug|android" does not.
            bool isAndroidPlatform = name != null && name.EndsWith("|Android");
            bool isAndroidApplication = vcConfiguration.ExpandMacros("$(ApplicationType)") == "Android";
            if (isAndroidPlatform || isAndroidApplication)
            {
                // When both tests hold, the platform test wins and gives ClangProfile; only the
                // ApplicationType test gives AndroidProfile.
                selection.Kind = isAndroidPlatform ? ProfileKind.ClangProfile : ProfileKind.AndroidProfile;
                // Returned before any settings file is read, so Settings stays null. This is why
                // BuildCodeSenseProfile sends these kinds to CreateFallbackProfile.
                return selection;
            }
            settingsFile = vcConfiguration.ExpandMacros("$(VisualGDBSettingsFile)");
            if (string.IsNullOrEmpty(settingsFile))
            {
                return default(ProfileSelection);
            }
            // A relative settings path is taken against the project file's folder. For example,
            // "VisualGDB\Debug.vgdbsettings" with the project at C:\p\a.vcxproj becomes
            // C:\p\VisualGDB\Debug.vgdbsettings.
            if (!Path.IsPathRooted(settingsFile))
            {
                settingsFile = Path.Combine(Path.GetDirectoryName(project.FullName), settingsFile);
            }
            selection.Kind = ProfileKind.NativeProfile;
        }
        if (!File.Exists(settingsFile))
        {
            throw new Exception("Cannot find " + settingsFile);
        }
        selection.Settings = ProjectFileHelper.LoadSettings(new ProjectSettingsFileInfo(settingsFile, project.FullName));
        bool useClang;
        // A stored value of 1 turns Clang off and 2 turns it on. Any other value, including 0,
        // uses the global EnableClangIntelliSenseByDefault option.
        switch (selection.Settings.CodeSense.Enabled)
        {
            case (TriState)1:
                useClang = false;
                break;
            case (TriState)2:
                useClang = true;
                break;
            default:
                useClang = AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault;
                break;
        }
        if (!useClang)
        {
            // With Clang off, only a NativeProfile on an IDE version below 14 survives: the
            // selection is still returned, so a profile gets built, and the log line says why.
            // Every other non-Clang case returns None.
            if (selection.Kind == ProfileKind.NativeProfile && AppHost.ActionRunner.IdeVersion < 14)
            {
                languageService.ReportLogLine(false, "Native VS IntelliSense only supports custom MSBuild platforms starting from VS2015. Using Clang IntelliSense for " + selection.Project.Name2 + " instead.");
            }
            else
            {
                return default(ProfileSelection);
            }
        }
        return selection;
    }

    /// <summary>
    /// Returns null for None, for a null profile from the builders, or when the fallback path
    /// declines. The ProjectConfiguration context lives only for this call. Both UpdateCodeSense
    /// and ApplyCodeSenseFlags must run inside the using block, before it is disposed.
    /// </summary>
    public CodeSenseProfile BuildCodeSenseProfile(ProfileSelection selection, ICppLanguageService languageService)
    {
        if (selection.Kind == ProfileKind.None)
        {
            return null;
        }
        // Clang and Android selections have no Settings, so they take the fallback path and never
        // build a project context.
        if (selection.Kind == ProfileKind.ClangProfile || selection.Kind == ProfileKind.AndroidProfile)
        {
            return this.CreateFallbackProfile(selection);
        }
        using (ProjectConfiguration context = new ProjectConfiguration(selection.Settings, null, DebugInfoBuilder.GetPropertyEditingInfo(ToBuildTarget(selection.Project), false), false, null, default(ContextFlags)))
        {
            CodeSenseProfile codeSenseProfile;
            // NativeProfile goes through the VisualGDB-platform builder. The only other kind
            // reaching here is DefaultProfile, from a makefile configuration, which the context
            // builds itself.
            if (selection.Kind == ProfileKind.NativeProfile)
            {
                codeSenseProfile = VCConfigurationCodeSense.ForVisualGDBPlatform(ToDescriptor(selection.Project, selection.Configuration), context, languageService);
            }
            else
            {
                codeSenseProfile = context.BuildCodeSenseProfile(ToDescriptor(selection.Project, selection.Configuration), languageService);
            }
            if (codeSenseProfile == null)
            {
                return null;
            }
            // The CFLAGS string is split on single spaces, so double spaces yield empty entries.
            // For example "-O2 -g" gives { "-D__DRAVIDOR_CODESENSE__", "-O2", "-g" }.
            string[] source = Enumerable.ToArray<string>(Enumerable.Concat<string>(new string[] { "-D__DRAVIDOR_CODESENSE__" }, (selection.Settings.CodeSense.CFLAGS ?? "").Split(new char[] { ' ' })));
            // Same construction as for C, using CXXFLAGS; a null setting still yields the marker
            // define alone.
            string[] source2 = Enumerable.ToArray<string>(Enumerable.Concat<string>(new string[] { "-D__DRAVIDOR_CODESENSE__" }, (selection.Settings.CodeSense.CXXFLAGS ?? "").Split(new char[] { ' ' })));
            // Each new default chunk is built from the marker-plus-user flags together with the
            // profile's previous default chunk, which is passed in rather than dropped.
            codeSenseProfile.DefaultCFLAGS = new CompilerFlagChunkForCodeSense(source, codeSenseProfile.DefaultCFLAGS);
            codeSenseProfile.DefaultCXXFLAGS = new CompilerFlagChunkForCodeSense(source2, codeSenseProfile.DefaultCXXFLAGS);
            // Only files that carry their own argument override get the extra flags appended;
            // files without one keep using the defaults set above.
            if (codeSenseProfile.PerFileConfigurations != null)
            {
                // Both chunks are built once and shared by every per-file override in the loop.
                CompilerFlagChunkForCodeSense cfch = new CompilerFlagChunkForCodeSense(source);
                CompilerFlagChunkForCodeSense cfch2 = new CompilerFlagChunkForCodeSense(source2);
                foreach (CodeSenseProfile.PerFileConfiguration perFileConfiguration in codeSenseProfile.PerFileConfigurations)
                {
                    if (perFileConfiguration.CompilerArgumentsOverride != null)
                    {
                        // The C++ test is true only when the path is known and does not end in
                        // ".c". So "main.cpp" gets the CXXFLAGS chunk, while "main.c" and a null
                        // path both get the CFLAGS chunk.
                        bool isCppCode = perFileConfiguration.FilePathRelativeToProject?.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase) == false;
                        perFileConfiguration.CompilerArgumentsOverride = perFileConfiguration.CompilerArgumentsOverride.Concat(isCppCode ? cfch2 : cfch);
                    }
                }
            }
            context.UpdateCodeSense(codeSenseProfile, languageService);
            context.ApplyCodeSenseFlags(codeSenseProfile);
            return codeSenseProfile;
        }
    }

    /// <summary>
    /// The global option is checked first, so when it is off the result is null whatever the
    /// project's own setting says. Any exception while reading the project's settings is swallowed.
    /// The profile is then still returned with only the marker define added, and no user CFLAGS or
    /// CXXFLAGS are applied on this path.
    /// </summary>
    private CodeSenseProfile CreateFallbackProfile(ProfileSelection selection)
    {
        if (!AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault)
        {
            return null;
        }
        // ClangProfile (the "|Android" platform) and AndroidProfile (ApplicationType Android) use
        // different builders, and either may return null.
        CodeSenseProfile codeSenseProfile = (selection.Kind == ProfileKind.ClangProfile) ? VCConfigurationCodeSense.ForAndroidPlatform(selection.Project.FullName, selection.Configuration.Configuration) : VCConfigurationCodeSense.ForAndroidApplication(selection.Project.FullName, selection.Configuration.Configuration);
        if (codeSenseProfile == null)
        {
            return null;
        }
        try
        {
            ProjectSettingsFileInfo projectSettingsFileInfo = LaunchSettings.ToSettingsFileInfo(ProjectLocator.GetLaunchSettings((EnvDTE.Project)selection.Project.NativeProject, false, null));
            if (projectSettingsFileInfo.SettingsFileExists)
            {
                // This path is what HasSettingsFile and CreateSettingsAccessor later read back to
                // reach the settings file.
                codeSenseProfile.ProviderSpecificTag = projectSettingsFileInfo.SettingsFile;
                VisualGDBProjectSettings2 projectSettings = ProjectFileHelper.LoadSettings(projectSettingsFileInfo);
                // A short-lived context exists only to apply the file's code-sense flags and is
                // disposed right after.
                using (ProjectConfiguration context = new ProjectConfiguration(projectSettings, null, null, false, null, default(ContextFlags)))
                {
                    context.ApplyCodeSenseFlags(codeSenseProfile);
                }
                // A value of 1 disables the profile, 0 defers to the global option, and any other
                // value keeps it.
                TriState enabled = projectSettings.CodeSense.Enabled;
                if (enabled != (TriState)0)
                {
                    if (enabled == (TriState)1)
                    {
                        return null;
                    }
                }
                else if (!AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault)
                {
                    return null;
                }
                // The array grows by one and its new last slot gets the settings file's bare name,
                // not its path. For example, two entries become three. A null array stays null, so
                // no dependency is added in that case.
                if (codeSenseProfile.DependenciesRelativeToProject != null)
                {
                    Array.Resize<string>(ref codeSenseProfile.DependenciesRelativeToProject, codeSenseProfile.DependenciesRelativeToProject.Length + 1);
                    codeSenseProfile.DependenciesRelativeToProject[codeSenseProfile.DependenciesRelativeToProject.Length - 1] = Path.GetFileName(projectSettingsFileInfo.SettingsFile);
                }
            }
            else if (!AppHost.ActionRunner.Settings.Common.CodingAssistance.EnableClangIntelliSenseByDefault)
            {
                // With no settings file, the profile is kept only while the global option is on.
                return null;
            }
        }
        catch
        {
        }
        // Only the marker define is added here; there is no per-project flag string to split on
        // this path.
        string[] source = new string[] { "-D__DRAVIDOR_CODESENSE__" };
        codeSenseProfile.DefaultCFLAGS = new CompilerFlagChunkForCodeSense(source, codeSenseProfile.DefaultCFLAGS);
        codeSenseProfile.DefaultCXXFLAGS = new CompilerFlagChunkForCodeSense(source, codeSenseProfile.DefaultCXXFLAGS);
        return codeSenseProfile;
    }

    /// <summary>
    /// Checks the disk at call time, so a settings file deleted after the profile was built makes
    /// this false.
    /// </summary>
    public bool HasSettingsFile(CodeSenseProfile cp)
    {
        return !string.IsNullOrEmpty(cp.ProviderSpecificTag) && File.Exists(cp.ProviderSpecificTag);
    }

    /// <summary>
    /// The accessor is created unloaded; the settings file is opened on first use.
    /// </summary>
    public IProjectSettingsAccessor CreateSettingsAccessor(CodeSenseProfile cp, object vsProjectObject)
    {
        if (!HasSettingsFile(cp))
        {
            return null;
        }
        return new ProjectSettingsAccessor(new ProjectSettingsFileInfo(cp.ProviderSpecificTag, cp.ProjectPath), vsProjectObject);
    }

    public void OnProfileChanged(object vsProject, CodeSenseProfile cs, IMultiProjectInformationProvider mpip, bool force, ref bool alwaysForce)
    {
    }

    private partial class ProjectSettingsAccessor : IProjectSettingsAccessor, IDisposable, IBuildSettingsAccesor
    {
        /// <summary>
        /// Created on first use by EnsureLoaded and set back to null by Dispose, so a call after
        /// Dispose loads a fresh context.
        /// </summary>
        private ProjectConfiguration context;
        private readonly ProjectSettingsFileInfo settingsFile;
        private readonly object vsProject;
        /// <summary>
        /// Holds the project's native object when it implements IBuildSettingsAccesor, otherwise
        /// null. It is not cleared by Dispose.
        /// </summary>
        private IBuildSettingsAccesor buildSettingsAccessor;
        /// <summary>
        /// Set before the load attempt, so a failed or null load is never retried and fixDatabase
        /// can stay null.
        /// </summary>
        private bool fixDatabaseLoaded;
        private FrameworkFixProvider.FrameworkFixDatabase fixDatabase;

        public ProjectSettingsAccessor(ProjectSettingsFileInfo settingsFile, object vsProject)
        {
            this.settingsFile = settingsFile;
            this.vsProject = vsProject;
        }

        /// <summary>
        /// Loads the settings file and builds the context only once per context lifetime. A
        /// vsProject that is not an IDELevelProjectInfoForPropertyEditing is passed to the context
        /// as null.
        /// </summary>
        private void EnsureLoaded()
        {
            if (this.context == null)
            {
                VisualGDBProjectSettings2 settings = ProjectFileHelper.LoadSettings(this.settingsFile);
                this.context = new ProjectConfiguration(settings, null, this.vsProject as IDELevelProjectInfoForPropertyEditing, false, null, default(ContextFlags));
                IProjectInfo project = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(this.settingsFile.ProjectFilePath);
                this.buildSettingsAccessor = (project != null ? project.NativeProject : null) as IBuildSettingsAccesor;
            }
        }

        public IBuildSettingsAccesor BuildSettingsAccessor
        {
            get
            {
                EnsureLoaded();
                // Falls back to this accessor itself when the project's native object does not
                // provide build settings.
                return this.buildSettingsAccessor ?? this;
            }
        }

        public void Dispose()
        {
            ((ProjectContext4)this.context)?.Dispose();
            this.context = null;
        }

        public AutoDiscoveredDirectory MapDirectoryPath(string path)
        {
            EnsureLoaded();
            return this.context.DiscoverDirectory(path);
        }

        public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string path)
        {
            EnsureLoaded();
            // A context that is not a PathSegments, or whose flag is false, gets both add
            // contexts; only a true flag limits the choice to BuildAndIntelliSense.
            if (((PathSegments)this.context)?.CodeSenseDirectoriesAreBuildDirectories ?? false)
            {
                return new DiscoveredHeaderDirectoryAddContext[] { new DiscoveredHeaderDirectoryAddContext.BuildAndIntelliSense() };
            }
            return new DiscoveredHeaderDirectoryAddContext[] { new DiscoveredHeaderDirectoryAddContext.BuildAndIntelliSense(), new DiscoveredHeaderDirectoryAddContext.IntelliSense() };
        }

        public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, DiscoveredHeaderDirectoryAddContext addContext)
        {
            EnsureLoaded();
            IProjectInfo project = null;
            if (addContext is DiscoveredHeaderDirectoryAddContext.IntelliSense)
            {
                // In the IntelliSense branch, the directories are saved against the active
                // configuration's descriptor, and then the project is edited through a fresh build
                // target.
                project = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(this.settingsFile.ProjectFilePath);
                this.context.SaveDiscoveredDirectories(directories, ToDescriptor(project, project.GetConfiguration(project.ActiveConfiguration, true)), addContext is DiscoveredHeaderDirectoryAddContext.BuildAndIntelliSense);
                this.context.EditProject(ToBuildTarget(project), null);
            }
            AppHost.ActionRunner.SolutionManager.ReloadProject(project.FullName);
        }

        /// <summary>
        /// Any exception, including a missing project or active configuration, is logged and turned
        /// into a null result. Null is also returned when no directory list can be found or when
        /// mapping yields no mappings or no host settings.
        /// </summary>
        public IRemoteFileLocator TryCreateRemoteFileLocator()
        {
            try
            {
                EnsureLoaded();
                IProjectInfo project = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(this.settingsFile.ProjectFilePath);
                if (project == null)
                {
                    throw new Exception("Could not find the project for " + this.settingsFile.ProjectFilePath);
                }
                ConfigurationBase configuration = project.GetConfiguration(project.ActiveConfiguration, true) ?? throw new Exception("Could not find active configuration for " + this.settingsFile.ProjectFilePath);
                string[] includeDirectories = configuration.GetIntelliSenseDirectories();
                ZalmeZa.Commands.RemoteHostSettings hostSettings;
                SourceDirMappingEntry[] mappings;
                if (includeDirectories == null || includeDirectories.Length == 0)
                {
                    // Used only when the configuration reports no IntelliSense directories. The
                    // makefile's include paths are split on ';', so "inc;src/inc" gives { "inc",
                    // "src/inc" }. A non-makefile configuration gives null and ends the call.
                    string[] makeIncludeDirectories = (configuration.Configuration as IMakeConfiguration)?.IncludePaths?.Split(new char[] { ';' });
                    if (makeIncludeDirectories == null)
                    {
                        return null;
                    }
                    mappings = context.MapCodeSenseDirectories(makeIncludeDirectories, out hostSettings, true);
                }
                else
                {
                    mappings = context.MapCodeSenseDirectories(includeDirectories, out hostSettings, false);
                }
                if (mappings == null || hostSettings == null)
                {
                    return null;
                }
                // The locator is given this accessor's context, the same object that Dispose later
                // disposes.
                return new RemoteHeaderLocator(hostSettings, mappings, context);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to create the remote file locator");
                return null;
            }
        }

        private void EnsureFixDatabaseLoaded()
        {
            EnsureLoaded();
            if (this.fixDatabaseLoaded)
            {
                return;
            }
            this.fixDatabaseLoaded = true;
            try
            {
                // The context is passed to TryLoad even when no BspContext subsystem is found; a
                // null result leaves fixDatabase null.
                BspContext database = this.context?.GetSubsystem<BspContext>(false);
                this.fixDatabase = FrameworkFixProvider.FrameworkFixDatabase.TryLoad(database, this.context);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to load automatic fix database");
            }
        }

        /// <summary>
        /// The caller's list is changed in place: directories that match a database entry are
        /// removed, and the unmatched ones are left for the caller. Null is returned when the list
        /// is empty, the database is missing, nothing matched or GetFixes gives null.
        /// </summary>
        public SuggestedConfigurationChange[] TranslateFoundDirectoriesToConfigurationChanges(List<string> directories)
        {
            if (DataExtensions.IsNullOrEmpty<string>(directories))
            {
                return null;
            }
            EnsureFixDatabaseLoaded();
            if (this.fixDatabase == null)
            {
                return null;
            }
            HashSet<FrameworkFixProvider.FragmentReference> entries = new HashSet<FrameworkFixProvider.FragmentReference>();
            // The loop walks backwards so RemoveAt does not shift indices still to be visited. For
            // example, with [A, B, C] where only B matches, the list ends as [A, C].
            for (int i = directories.Count - 1; i >= 0; i--)
            {
                ConfigurationFixDatabase.ObjectEntry entry;
                // Keys are looked up by full path, so a relative entry is resolved against the
                // process's current directory first.
                if (this.fixDatabase.IncludeDirectoriesByName.TryGetValue(Path.GetFullPath(directories[i]), out entry))
                {
                    entries.Add(new FrameworkFixProvider.FragmentReference(entry));
                    directories.RemoveAt(i);
                }
            }
            if (entries.Count == 0)
            {
                return null;
            }
            FrameworkFixProvider.FrameworkFix[] actions = this.fixDatabase.GetFixes(entries);
            ConfigurationChange[] changes;
            if (actions == null)
            {
                changes = null;
            }
            else
            {
                changes = DataExtensions.ArraySelect<FrameworkFixProvider.FrameworkFix, ConfigurationChange>(actions, action => new ConfigurationChange(action));
            }
            return changes;
        }

        /// <summary>
        /// Only ConfigurationChange items are taken; other change types are ignored. Each pass
        /// takes any remaining action, applies it with the whole pending set, then removes it. The
        /// loop therefore ends once the set is empty, provided Apply adds nothing.
        /// </summary>
        public void ApplyConfigurationChanges(IEnumerable<SuggestedConfigurationChange> changes)
        {
            HashSet<FixableBuildErrors.FixAction> pendingActions = DataExtensions.ToHashSet<FixableBuildErrors.FixAction>(changes.OfType<ConfigurationChange>().Select(change => change.FixAction).Cast<FixableBuildErrors.FixAction>(), null);
            IProjectInfo project = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(this.settingsFile.ProjectFilePath) ?? throw new Exception("Could not find the project object");
            while (pendingActions.Count > 0)
            {
                FixableBuildErrors.FixAction action = pendingActions.First();
                action.Apply(this.context, ToBuildTarget(project), pendingActions);
                pendingActions.Remove(action);
            }
        }

        /// <summary>
        /// Fixes come from two sources. The known-header list gives at most one include fix per
        /// header, because of the break on the first matching symbol. The fix database's
        /// configuration-file entries add a "Custom" fix each, and a missing database just skips
        /// that part.
        /// </summary>
        public MissingSymbolFix[] LookupFixesForMissingSymbol(string symbol)
        {
            List<MissingSymbolFix> fixes = new List<MissingSymbolFix>();
            foreach (KnownHeader header in DataExtensions.EnsureNotNull<KnownHeader>(KnownDataFiles.KnownHeaders.Value?.KnownHeaders))
            {
                foreach (ProvidedSymbol providedSymbol in DataExtensions.EnsureNotNull<ProvidedSymbol>(header.ProvidedSymbols))
                {
                    if (providedSymbol.Name == symbol)
                    {
                        fixes.Add(new MissingSymbolFix.Include(header.IncludePath));
                        break;
                    }
                }
            }
            EnsureFixDatabaseLoaded();
            HashSet<string> projectHeaders = null;
            ConfigurationFixDatabase.ConfigurationFileEntry[] fileEntries = this.fixDatabase?.Database?.ConfigurationFileEntries ?? new ConfigurationFixDatabase.ConfigurationFileEntry[0];
            foreach (ConfigurationFixDatabase.ConfigurationFileEntry entry in fileEntries)
            {
                string[] providedSymbols = entry.ProvidedSymbols;
                bool providesSymbol = providedSymbols != null && providedSymbols.Contains(symbol);
                if (providesSymbol)
                {
                    // The project's header names are fetched only on the first entry that provides
                    // the symbol. A null result leaves the set null, so the lookup repeats for
                    // later matching entries.
                    if (projectHeaders == null)
                    {
                        IProjectInfo project = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(this.settingsFile.ProjectFilePath);
                        string[] headerFiles = project?.GetPropertyValues(".h");
                        projectHeaders = headerFiles == null ? null : DataExtensions.ToHashSet2<string>(headerFiles.Select(file => Path.GetFileName(file)), StringComparer.InvariantCultureIgnoreCase);
                    }
                    // A fix is offered unless the header list is known and lacks the entry's file,
                    // compared by bare name ignoring case. For example, a project holding
                    // "src/Config.h" accepts an entry for "config.h", and an unknown header list
                    // accepts every entry.
                    if (!(projectHeaders?.Contains(entry.File) == false))
                    {
                        // The action runs only when the user picks the fix, and it builds its own
                        // context from the settings file rather than reusing this accessor's
                        // context.
                        fixes.Add(new MissingSymbolFix.Custom
                        {
                            Text = "Enable " + entry.Name + " to resolve " + symbol,
                            FixAction = () => ApplyConfigurationFileEntry(this.settingsFile, this.vsProject, entry)
                        });
                    }
                }
            }
            return fixes.ToArray();
        }

        /// <summary>
        /// Throws when the project is not found, the framework has no configuration templates or no
        /// project header has the template's target name. The template is matched on TargetFileName
        /// with ordinal equality, while the project header is matched by file name ignoring case.
        /// </summary>
        private static void ApplyConfigurationFileEntry(ProjectSettingsFileInfo settingsFile, object vsProject, ConfigurationFixDatabase.ConfigurationFileEntry entry)
        {
            using (ProjectConfiguration context = new ProjectConfiguration(ProjectFileHelper.LoadSettings(settingsFile), null, vsProject as IDELevelProjectInfoForPropertyEditing, false, null, default(ContextFlags)))
            {
                IProjectInfo project = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(settingsFile.ProjectFilePath);
                if (project == null)
                {
                    throw new Exception("Failed to locate the project object");
                }
                EmbeddedFrameworkTool bsp = context.BuildSubsystem as EmbeddedFrameworkTool;
                ConfigurationFileTemplate template = (bsp.GetConfigurationFiles() ?? throw new Exception("Failed to locate a configuration file template for " + entry.File)).FirstOrDefault(t => t.TargetFileName == entry.File);
                string file = (project.GetPropertyValues(".h") ?? new string[0]).FirstOrDefault(f => StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(f), template.TargetFileName) == 0) ?? throw new Exception("Could not locate " + template.TargetFileName);
                ConfigurationHeaderEditor editor = new ConfigurationHeaderEditor(file, template);
                editor.Values[entry.Name] = entry.Value;
                editor.Save();
                ErrorReporter.ShowMessage("Successfully updated " + Path.GetFileName(file) + ". Please save all files to apply the changes.");
            }
        }

        /// <summary>
        /// When no IntelliSense-only PCH is set, "CodeSensePCH.h" is written into the settings
        /// opened with true and returned. An existing name is returned unchanged.
        /// </summary>
        public string ProvideCodingAssistanceOnlyPCHFile(string sourceFile)
        {
            IProjectInfo project = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(this.settingsFile.ProjectFilePath);
            if (project == null)
            {
                throw new Exception("Could not find " + this.settingsFile.ProjectFilePath);
            }
            using (IVisualGDBPackageWrapper settingsEditor = project.OpenSettings(true))
            {
                string pchFile = settingsEditor.ProjectSettings.CodeSense.ExtraSettings.IntelliSenseOnlyPCH;
                if (DataExtensions.IsNullOrEmpty(pchFile))
                {
                    settingsEditor.ProjectSettings.CodeSense.ExtraSettings.IntelliSenseOnlyPCH = pchFile = "CodeSensePCH.h";
                }
                return pchFile;
            }
        }

        /// <summary>
        /// Only sets the flag inside the settings editor opened with true; disposing the editor
        /// ends the edit.
        /// </summary>
        public void EnableLightWeightReferenceAnalysis()
        {
            IProjectInfo project = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(this.settingsFile.ProjectFilePath);
            if (project == null)
            {
                throw new Exception("Could not find " + this.settingsFile.ProjectFilePath);
            }
            using (IVisualGDBPackageWrapper settingsEditor = project.OpenSettings(true))
            {
                settingsEditor.ProjectSettings.CodeSense.ExtraSettings.SupportLightweightReferenceAnalysis = true;
            }
        }

        private partial class ConfigurationChange : SuggestedConfigurationChange
        {
            /// <summary>
            /// Kept so ApplyConfigurationChanges can recover the fix and so IsMatch can compare
            /// keys.
            /// </summary>
            public readonly FrameworkFixProvider.FrameworkFix FixAction;

            /// <summary>
            /// The suggested change shows the fix as the build-error repair does: its summary and
            /// the settings it would change.
            /// </summary>
            public ConfigurationChange(FrameworkFixProvider.FrameworkFix action)
                : base(action.ToString(), DataExtensions.ArraySelect<FixableBuildErrors.FixDetail, Detail>(action.ComputeDetails(), d => new Detail { Name = d.Name, Value = d.Value, IsBoolean = d.IsBoolean, BooleanValue = d.BooleanValue }))
            {
                this.FixAction = action;
            }

            /// <summary>
            /// Two changes match only when both are ConfigurationChange and their fix keys are
            /// equal; descriptions and details are not compared.
            /// </summary>
            public override bool IsMatch(SuggestedConfigurationChange other)
            {
                ConfigurationChange change = other as ConfigurationChange;
                return change != null && change.FixAction.Key.Equals(FixAction.Key);
            }
        }
    }

    /// <summary>
    /// The backend's view of a wrapped project: its file, the IDE's VC project (the package's
    /// wrapper holds the IDE's automation project, wrapped as DebugIntegration does) and the
    /// configuration the IDE has selected (as ProjectContextTracker makes it).
    /// </summary>
    static BuildTarget3 ToBuildTarget(IProjectInfo project)
    {
        // An IVCProject native object is used as is. Otherwise a DTE project is wrapped through
        // its solution; with neither, the build target gets a null VC project.
        EnvDTE.Project dteProject = project.NativeProject as EnvDTE.Project;
        IVCProject vcProject = project.NativeProject as IVCProject ?? (dteProject == null ? null : VcProjectFactory.WrapProject(dteProject.DTE.Solution, dteProject));
        return new BuildTarget3(project.FullName, vcProject) { ActiveConfiguration = project.ActiveConfiguration.NameIncludingPlatform };
    }

    static IProjectDescriptor ToDescriptor(IProjectInfo project, ConfigurationBase configuration)
    {
        // The descriptor is built for the configuration passed in, which may differ from the
        // active configuration set on the build target.
        return ToBuildTarget(project).GetProjectDescriptor(configuration.Configuration.NameIncludingPlatform, true);
    }

    public enum ProfileKind : int
    {
        /// <summary>
        /// Being zero, None is the Kind of default(ProfileSelection), which is how CreateSelection
        /// reports that no profile applies.
        /// </summary>
        None = 0,
        ClangProfile = 1,
        AndroidProfile = 2,
        NativeProfile = 3,
        DefaultProfile = 4
    }

    public struct ProfileSelection
    {
        public ProfileKind Kind;
        /// <summary>
        /// Filled only for NativeProfile and DefaultProfile; the two Android-related kinds leave it
        /// null.
        /// </summary>
        public VisualGDBProjectSettings2 Settings;
        public ConfigurationBase Configuration;
        public IProjectInfo Project;
    }
}
