/*
 * Models a make-based ESP-IDF project for the IDE. Its code model comes from a make dry run
 * launched by StartCodeModelQuery; ParseCodeModel reads the output with EspIdfMakeLogParser, picks
 * a primary ELF and a bootloader, and gathers header files per component. Build configurations are
 * kept in step between ProjectSettings.Configurations and an in-memory list, and each one gets its
 * own output subdirectory and sdkconfig file. Snapshots of sdkconfig, Makefile and *.mk files
 * support quick up-to-date checks. Project-tree commands (flash, terminals, map file,
 * component.mk) and header discovery, which writes private include directories into a component
 * makefile, share one SettingsProvider-built toolchain pattern.
 */
using Dravidor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CppProjectEngine.Interfaces;
using DiscoveredHeaderDirectoryAddContext = GalleRio.CppEngine.DiscoveredHeaderDirectoryAddContext;
using AutoDiscoveredDirectory = GalleRio.CppEngine.AutoDiscoveredDirectory;
using MissingHeaderFile = GalleRio.CppEngine.MissingHeaderFile;
using AddNewProjectItemWindow = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow;
using GardaTec;
using ZalmeZa;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Dialogs;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// Holds the ESP-IDF settings and the configuration store built by the constructor, and reaches the
/// component handler through the base codeModel field. The sdkconfig.h tip is created on first
/// demand and then reused.
/// </summary>
internal class EspIdfProject : BuildSystemBase, IAdvancedProjectWithHeaderDiscoverySupport, IBuildSettingsAccesor, IHighLevelHeaderDiscoveryTipProvider, INullableSink
{
    /// <summary>
    /// Quick up-to-date check over the build directory, the Makefile and the active sdkconfig of
    /// the project directory.
    /// </summary>
    public class ProjectStateTracker : BuildSystemBase.QuickCheckBase
    {
        public ProjectStateTracker(PathSegments context)
            :   base(context)
        {
        }

        /// <summary>
        /// Example: with ProjectDirectory "C:\p" and BuildDirName "build", the checked tree is
        /// "C:\p\build", plus "C:\p\Makefile" and "C:\p\&lt;SdkConfigName&gt;". Files in the tree
        /// are sorted by HeaderPathClassifier.
        /// </summary>
        public void RecordBuildState(EspIdfToolchain toolchain)
        {
            string projectDir = Context.ProjectDirectory;
            CheckFiles(new HeaderPathClassifier(), projectDir + "\\" + toolchain.BuildDirName, new string[] { Path.Combine(projectDir, "Makefile"), Path.Combine(projectDir, toolchain.SdkConfigName) });
        }
    }

    /// <summary>
    /// Keeps a list of ConfigurationEntry2 that mirrors ProjectSettings.Configurations. Add and
    /// Remove change both lists, raise StatusChanged and save the settings, so changes made
    /// elsewhere are not seen until the collection is rebuilt.
    /// </summary>
    private class ConfigurationCollection2 : IEditableConfigurationManager, IStatusNotifier, ConfigurationSet
    {
        private readonly EspIdfProject owner;
        private readonly List<ConfigurationEntry2> entries;

        public ConfigurationCollection2(EspIdfProject owner)
        {
            this.owner = owner;
            // The list is filled once, here; later edits must go through AddConfiguration and
            // RemoveConfiguration to keep the two lists matched.
            this.entries = this.owner.ProjectSettings.Configurations.Select(EntryFactory.Instance2.CreateEntry).ToList();
        }

        public DeviceInfo[] Configurations
        {
            get
            {
                // Hands out a new array each time, so callers cannot change the internal list.
                return this.entries.ToArray();
            }
        }

        public event EventHandler<SourceEventArgs>  StatusChanged;

        /// <summary>
        /// Creates a configuration that has its own build output folder and sdkconfig file, records
        /// it in the settings and in the entry list, announces it, and saves.
        /// </summary>
        public void AddConfiguration(string name, string baseName)
        {
            var matcher = new TargetNameMatcher();
            matcher.targetName = name;
            // The duplicate test is plain ordinal string equality, so "Debug" and "debug" count as
            // different names.
            if (this.entries.FirstOrDefault(matcher.MatchesTargetName) != null)
            {
                throw new ArgumentException(matcher.targetName + " already exists");
            }

            // Example: name "Rel X" gives OutputSubdirectory "build/" + SanitizeName("Rel X") and
            // SDKConfigFile "sdkconfig-" + SanitizeName("rel x"). The sdkconfig name is lowercased
            // before sanitizing; the output folder keeps the original case.
            var configuration = new VisualGDBConfiguration() { Name = matcher.targetName, BuildSettingsExtension = new ESPIDFBuildSubsystemSettingsExtension() { OutputSubdirectory = "build/" + NativePath.SanitizeName(matcher.targetName, NativePath.SanitizeOptions.Default), SDKConfigFile = "sdkconfig-" + NativePath.SanitizeName(matcher.targetName.ToLower(), NativePath.SanitizeOptions.Default) } };
            this.owner.ProjectSettings.Configurations.Add(configuration);
            this.entries.Add(new ConfigurationEntry2(configuration));
            this.StatusChanged?.Invoke(this, new SourceEventArgs() { Source = EventOwner.Added, Message = matcher.targetName });
            owner.SaveSettings();
        }

        /// <summary>
        /// Drops every configuration with this exact name, deletes its sdkconfig files from the
        /// project directory, and keeps the entry list, event and saved settings in step.
        /// </summary>
        public void RemoveConfiguration(string name)
        {
            var filter = new ConfigNameFilter();
            filter.configName = name;

            // Matches are copied out before RemoveAll, because their SDKConfigFile names are
            // needed after they leave the settings.
            var removed = this.owner.ProjectSettings.Configurations.Where(filter.MatchesConfigName).ToArray();
            // When nothing matched, the method returns before touching files, entries, the event
            // or the save.
            if (this.owner.ProjectSettings.Configurations.RemoveAll(filter.MatchesConfigNameForRemoval) == 0)
            {
                return;
            }

            // Any exception here, such as an ArgumentNullException from Path.Combine when there is
            // no project context, is swallowed. That stops the deletions but still lets the entry
            // removal and save go ahead.
            try
            {
                var projectDir = this.owner.ProjectContext?.ProjectDirectory;
                foreach (var configuration in removed)
                {
                    var sdkConfigFile = (configuration.BuildSettingsExtension as ESPIDFBuildSubsystemSettingsExtension)?.SDKConfigFile;
                    if (sdkConfigFile != null)
                    {
                        var path = Path.Combine(projectDir, sdkConfigFile);
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }

                        // The ".old" copy is removed too; for "sdkconfig-debug" both
                        // "sdkconfig-debug" and "sdkconfig-debug.old" go.
                        path = path + ".old";
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                }
            }
            catch
            {
            }

            // Entries are removed by the same name as the settings, after the file cleanup, which
            // keeps both lists matched.
            this.entries.RemoveAll(filter.MatchesEntryName);
            this.StatusChanged?.Invoke(this, new SourceEventArgs() { Source = EventOwner.Removed, Message = filter.configName });
            owner.SaveSettings();
        }

        /// <summary>
        /// Single shared instance whose CreateEntry serves as the Select delegate when the entry
        /// list is first built.
        /// </summary>
        [Serializable]
        private sealed class EntryFactory
        {
            public static readonly EntryFactory Instance2;

            static EntryFactory()
            {
                EntryFactory.Instance2 = new EntryFactory();
            }

            internal ConfigurationEntry2 CreateEntry(VisualGDBConfiguration configuration)
            {
                return new ConfigurationEntry2(configuration);
            }
        }

        /// <summary>
        /// Carries the name a new configuration would use, so MatchesTargetName can serve as a
        /// predicate for FirstOrDefault.
        /// </summary>
        private sealed class TargetNameMatcher
        {
            public string targetName;

            internal bool MatchesTargetName(ConfigurationEntry2 entry)
            {
                return entry.ImplicitConfigurationName == this.targetName;
            }
        }

        /// <summary>
        /// Carries one name for the three predicates RemoveConfiguration uses; all three test exact
        /// string equality.
        /// </summary>
        private sealed class ConfigNameFilter
        {
            public string configName;

            internal bool MatchesConfigName(VisualGDBConfiguration configuration)
            {
                return configuration.Name == this.configName;
            }

            internal bool MatchesConfigNameForRemoval(VisualGDBConfiguration configuration)
            {
                return configuration.Name == this.configName;
            }

            internal bool MatchesEntryName(ConfigurationEntry2 entry)
            {
                return entry.ImplicitConfigurationName == this.configName;
            }
        }
    }

    /// <summary>
    /// Wraps one VisualGDBConfiguration for the configuration list. The name is read live from the
    /// configuration, and the platform is always "VisualGDB".
    /// </summary>
    public class ConfigurationEntry2 : DeviceInfo
    {
        private readonly VisualGDBConfiguration configuration;
        private readonly string providerName;

        public ConfigurationEntry2(VisualGDBConfiguration configuration)
        {
            this.configuration = configuration;
            this.providerName = "VisualGDB";
        }

        public string ImplicitConfigurationName
        {
            get
            {
                return this.configuration.Name;
            }
        }

        public string ImplicitPlatformName
        {
            get
            {
                return this.providerName;
            }
        }

        /// <summary>
        /// Lowercases the name and looks for "debug" anywhere in it, so "MyDebugBuild" gives true
        /// and "Release" false. A null name gives false, so the nullable result is never null.
        /// </summary>
        public bool? IsDebug
        {
            get
            {
                return this.ImplicitConfigurationName?.ToLower()?.Contains("debug") ?? false;
            }
        }
    }

    /// <summary>
    /// Sorts files for snapshots and up-to-date checks. The source test runs first, so a path that
    /// passes both tests counts as Source.
    /// </summary>
    public class HeaderPathClassifier : BuildSystemBase.FileClassifier
    {
        public BuildSystemBase.FileType Classify(string path)
        {
            if (CMakeProjectModel.IsSourceFile(path))
            {
                return BuildSystemBase.FileType.Source;
            }

            if (EspIdfProject.IsMakefileOrBuildFile(path))
            {
                return BuildSystemBase.FileType.Makefile;
            }

            return BuildSystemBase.FileType.Other;
        }
    }

    /// <summary>
    /// Runs the code-model query for one project, parses the make output into a model, and writes
    /// the snapshot of files and directories that affect the model.
    /// </summary>
    private class EspIdfCodeModelProvider : ProjectBuildBase
    {
        private readonly EspIdfProject owner;
        private readonly SettingsProvider buildEnvironment;

        public EspIdfCodeModelProvider(EspIdfProject project, BuildEnvironment2 environment)
        :  base( project.ProjectContext, environment )
        {
            this.owner = project;
            // Throws at construction when the project context has no SettingsProvider subsystem,
            // so every later method can call CreateEnvironment without a null check.
            this.buildEnvironment = project.ProjectContext.GetSubsystem<SettingsProvider>(false) ?? throw new Exception("Unexpected build subsystem for the advanced ESP-IDF project");
        }

        /// <summary>
        /// Returns default(BuildResult) when results is null or when any step throws, including the
        /// final Save; otherwise it returns the toolchain's GetPathEntry.
        /// </summary>
        protected override BuildResult BuildSnapshot(ProjectAnalysisResult[] results, string snapshotFile)
        {
            if (results == null)
            {
                return default(BuildResult);
            }

            try
            {
                var toolchain = this.buildEnvironment.CreateEnvironment(Context);
                var writer = new BuildSystemBase.SnapshotWriter(new HeaderPathClassifier());

                var projectDir = Context.ProjectDirectory;
                // The active sdkconfig and the Makefile are always recorded, like the files
                // ProjectStateTracker checks.
                writer.AddFile(Path.Combine(projectDir, toolchain.SdkConfigName));
                writer.AddFile(Path.Combine(projectDir, "Makefile"));

                foreach (var result in results)
                {
                    if (result.CodeModel?.Targets != null)
                    {
                        foreach (var node in result.CodeModel.Targets.Values)
                        {
                            foreach (var input in node.Inputs)
                            {
                                // Records the local directory of each input source file; the false
                                // argument is passed the same way for every directory here.
                                writer.AddDirectory(Path.GetDirectoryName(this.owner.GetBrowseSettings(input.Source.Entry.FullPath).LocalPath), false);
                            }

                            if (node.Model is ComponentRecord component)
                            {
                                // Also records each component's importing-project directory, so
                                // changes there are noticed as well.
                                writer.AddDirectory(this.owner.GetBrowseSettings(component.ImportingProject.Path).LocalPath, false);
                            }
                        }
                    }
                }

                // Every *.mk file under the project directory is recorded, at any depth.
                foreach (var makeFile in Directory.GetFiles(projectDir, "*.mk", SearchOption.AllDirectories))
                {
                    writer.AddFile(makeFile);
                }

                writer.Save(snapshotFile);
                return toolchain.GetPathEntry();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to build the canonical build system state snapshot");
                return default(BuildResult);
            }
        }

        private string[] GetSourceDirectories(string componentDir)
        {
            try
            {
                var makefilePath = Path.Combine(componentDir, "component.mk");
                if (File.Exists(makefilePath))
                {
                    var makefile = new Makefile(makefilePath, null);
                    var directories = makefile.GetWords("COMPONENT_SRCDIRS", " ", 0, -1);
                    if (directories == null)
                    {
                        return new string[] { };
                    }

                    for (int index = 0; index < directories.Length; index++)
                    {
                        if (PathUtil2.IsRelative(directories[index]))
                        {
                            directories[index] = Path.Combine(componentDir, directories[index].Replace('/', '\\'));
                        }
                        else
                        {
                            directories[index] = this.owner.GetBrowseSettings(directories[index]).LocalPath;
                        }
                    }

                    return directories;
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to extract source directories from ESP-IDF component in " + componentDir);
            }

            return new string[] { };
        }

        /// <summary>
        /// Turns the make log into one model. It scans header files for components that have an
        /// importing project, chooses the primary executable and the bootloader, wires the primary
        /// ELF's main component, project files and primary components, and sets the main source
        /// file. It throws when no executable is found or the chosen one is not an ELF record.
        /// </summary>
        protected override ProjectAnalysisResult[] ParseCodeModel(IEnumerable<string> lines)
        {
            var model = new EspIdfMakeLogParser().Parse(lines);
            if (model.IdfRoot != null)
            {
                // The SDK's "components" folder under IdfRoot is added as an extra component
                // directory, after path mapping.
                model.ExtraComponentDirectories = new string[] { this.owner.GetBrowseSettings(model.IdfRoot?.ToString() + "/components").LocalPath };
            }

            foreach (var node in model.CodeModel.Targets.Values)
            {
                // A new mapper for each node, because ResolveFile must resolve against that node's
                // own importing project.
                var mapper = new ComponentFileMapper();
                mapper.component = node.Model as ComponentRecord;

                if (mapper.component != null)
                {
                    // Every component with an importing project is first marked primary. The loop
                    // further down clears the mark on components linked into the bootloader or the
                    // primary ELF, and the ones still marked are then appended to the primary's
                    // components.
                    if (mapper.component.ImportingProject != null)
                    {
                        mapper.component.IsPrimaryComponent = true;

                        if (this.owner.espIdfSettings.ProjectModeSettings.HeaderScanMode != HeaderScanMode.None)
                        {
                            try
                            {
                                var enumerator = new HeaderFileEnumerator();

                                var componentDir = this.owner.GetBrowseSettings(mapper.component.ImportingProject.Path).LocalPath;
                                string[] searchDirs;
                                // RootComponentDir scans the whole component folder recursively.
                                // Any other non-None mode scans only the top level of each input
                                // file's folder, the component folder and its COMPONENT_SRCDIRS.
                                // Those folders are de-duplicated case-insensitively, so
                                // "C:\c\main" and "c:\C\Main" are searched once.
                                if (this.owner.espIdfSettings.ProjectModeSettings.HeaderScanMode == HeaderScanMode.RootComponentDir)
                                {
                                    searchDirs = new string[] { componentDir };
                                    enumerator.searchOption = SearchOption.AllDirectories;
                                }
                                else
                                {
                                    searchDirs = node.Inputs.Select(this.GetInputDirectory).Concat(new[] { componentDir }).Concat(this.GetSourceDirectories(componentDir)).Distinct(System.StringComparer.InvariantCultureIgnoreCase).ToArray();
                                    Diagnostics2.Log.Info(string.Format("Will search for headers for {0} in {1} directories: ", PathUtil2.ToFullPath(node.FullPath), searchDirs.Length) + string.Join("; ", searchDirs));
                                    enumerator.searchOption = SearchOption.TopDirectoryOnly;
                                }

                                // Every file found (pattern "*") that CMakeProjectModel does not
                                // call a source file becomes a header: its path is mapped for GDB
                                // and then resolved against the component's importing project.
                                mapper.component.Headers = searchDirs.SelectMany(enumerator.EnumerateHeaders).Where(ModelFilters.Instance2.IsNonPrivateHeaderDir).Select(this.ConvertToGdbPath).Select(mapper.ResolveFile).ToArray();
                                Diagnostics2.Log.Info(string.Format("Found {0} header files for {1}:  ", mapper.component.Headers.Length, PathUtil2.ToFullPath(node.FullPath)) + string.Join("; ", mapper.component.Headers.Select(ModelFilters.Instance2.GetFilePath).ToArray()));
                            }
                            catch (Exception ex)
                            {
                                // A failure is logged for this component only; the other
                                // components are still scanned.
                                Diagnostics2.Log.Error(ex, "failed to fetch header files for " + node?.FullPath);
                            }
                        }
                    }
                }
            }

            Diagnostics2.Log.Info(string.Format("ESP-IDF code model: found {0} targets: ", model.CodeModel.Targets.Count));
            foreach (var entry in model.CodeModel.Targets)
            {
                Diagnostics2.Log.Info(string.Format("    {0}: {1} inputs, IsStaticLibrary={2}", entry.Value.Entry, entry.Value.Inputs?.Count, entry.Value.IsStaticLibrary));
            }

            // Executables are the non-static-library targets. The bootloader is the one whose
            // canonicalized path, lowercased, equals "bootloader". When none matches, bootloader
            // is null and Except leaves the candidates unchanged.
            var executables = model.CodeModel.Targets.Values.Where(ModelFilters.Instance2.IsNotStaticLibrary).ToArray();
            var bootloader = executables.FirstOrDefault(ModelFilters.Instance2.IsBootloaderTarget);
            var candidates = executables.Except(new[] { bootloader }).ToArray();
            if (candidates.Length == 0)
            {
                throw new Exception("ESP-IDF build log did not report any built executables. Try building the project and check the output for error messages.");
            }

            // With one candidate it is used as is; with several, the first whose path ends in
            // ".elf" (any case) wins, else the first one. Example: "foo" and "app.ELF" give
            // "app.ELF".
            if (candidates.Length == 1)
            {
                model.PrimaryTarget = candidates[0];
            }
            else
            {
                model.PrimaryTarget = candidates.FirstOrDefault(ModelFilters.Instance2.IsElfTarget) ?? candidates[0];
            }

            Diagnostics2.Log.Info(string.Format("Found {0} potential primary targets. Picked {1}.", candidates.Length, model.PrimaryTarget.FullPath));

            // Only the bootloader gets its main component here; the primary target's main
            // component is set further down.
            if (bootloader?.Source is ElfRecord bootloaderTarget)
            {
                bootloaderTarget.MainComponent = bootloaderTarget.Components.EnsureNotNull().FirstOrDefault(ModelFilters.Instance2.IsLibmainTarget);
            }

            // Clears the primary mark on components that are linked into the bootloader or the
            // primary ELF, so they are not added to the primary target a second time.
            foreach (var target in new[] { bootloader, model.PrimaryTarget })
            {
                if (target?.Source is ElfRecord executable)
                {
                    foreach (var dependency in executable.Components.EnsureNotNull())
                    {
                        if (dependency.Model is ComponentRecord component)
                        {
                            component.IsPrimaryComponent = false;
                        }
                    }
                }
            }

            // The primary target must carry an ElfRecord; anything else throws below.
            if (model.PrimaryTarget.Source is ElfRecord primary)
            {
                primary.MainComponent = primary.Components.EnsureNotNull().FirstOrDefault(ModelFilters.Instance2.IsLibmainArchive);
                primary.Bootloader = bootloader;
                var toolchain = this.buildEnvironment.CreateEnvironment(Context);
                // ToGdbPathChecked throws when the project context is missing, instead of failing
                // later on a null.
                var projectFolder = new FolderInfo(this.owner.ToGdbPathChecked(toolchain.ProjectDir), PathKind.d);
                primary.MakefileDir = projectFolder;
                primary.ProjectFiles = new ComponentEntry[] { projectFolder.c("Makefile"), projectFolder.c(toolchain.SdkConfigName) };
                // Adds the components still marked primary, the ones not linked into either
                // executable, to the primary ELF's list.
                primary.Components = primary.Components.Concat(model.CodeModel.Targets.Values.Where(ModelFilters.Instance2.IsPrimaryComponent)).ToArray();
                // The main source file is the first input of the libmain component; it stays null
                // when there is no such component.
                model.MainSourceFile = primary.MainComponent?.Inputs.FirstOrDefault().Source?.Entry;
            }
            else
            {
                throw new Exception($"{model.PrimaryTarget} is not an ELF file");
            }

            return new[] { model };
        }

        /// <summary>
        /// Prepares sdkconfig and starts the code-model query asynchronously, returning a runner
        /// over the started process.
        /// </summary>
        protected override BuildSession StartCodeModelQuery(ILineListener listener)
        {
            var context = this.owner.ProjectContext ?? throw new Exception("Missing project context");
            var remoteDir = context.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(context.BuildDirectory, context.BuildEnv, false);
            var projectDir = context.ProjectDirectory;
            var toolchain = this.buildEnvironment.CreateEnvironment(Context);
            var sdkConfig = Path.Combine(projectDir, toolchain.SdkConfigName);

            CommandLineAction command;
            // With no sdkconfig in the project directory, "make defconfig" is run and waited for
            // before anything else, so the copy below has a source file.
            if (!File.Exists(sdkConfig))
            {
                command = toolchain.CreateShellCommand("make defconfig " + toolchain.BuildMakeArguments(remoteDir + "/CodeSenseDir", null));
                command = command.ExpandVariables(context.BuildEnv, true);
                Log?.WriteLine($"Regenerating {sdkConfig}....", false, command);
                context.RunCommandAndWait(command, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true);
            }

            // The build directory holds a working copy named "sdkconfig". It is overwritten only
            // when its content differs from the project's sdkconfig or cannot be compared, so an
            // identical copy keeps its timestamp.
            var workingSdkConfig = Path.Combine(context.BuildDirectory, "sdkconfig");

            var upToDate = false;

            try
            {
                // Any read error leaves upToDate false, so the copy is tried; File.Copy throws
                // when the project sdkconfig still does not exist.
                if (File.Exists(sdkConfig) && File.Exists(workingSdkConfig) && File.ReadAllText(sdkConfig) == File.ReadAllText(workingSdkConfig))
                {
                    upToDate = true;
                }
            }
            catch
            {
            }

            if (!upToDate)
            {
                File.Copy(sdkConfig, workingSdkConfig, true);
            }

            // The partition_table step and the "-n -k" dry run both use the CodeSenseDir build
            // folder and the copied sdkconfig. They are joined with "&&", so the dry run only runs
            // if the first step succeeds.
            var partitionTableCommand = "make partition_table " + toolchain.BuildMakeArguments(remoteDir + "/CodeSenseDir", remoteDir + "/sdkconfig");
            var dryRunCommand = "make -n -k " + toolchain.BuildMakeArguments(remoteDir + "/CodeSenseDir", remoteDir + "/sdkconfig");
            var queryCommand = toolchain.CreateShellCommand(partitionTableCommand + " && " + dryRunCommand);
            queryCommand = queryCommand.ExpandVariables(context.BuildEnv, true);

            Log?.WriteLine("Querying code model....", false, queryCommand);
            var executor = new RunOptions(queryCommand, listener, null, RunOptions.Flags.NoWindow, null);
            // Three marker lines go to the listener before the process starts, so they come ahead
            // of all make output. They carry the temporary build directory, the normal build
            // directory and the SDK root.
            listener.LineReceived(executor, SwitchState.On, "VisualGDB: TemporaryBuildDir=" + remoteDir + "/CodeSenseDir");
            listener.LineReceived(executor, SwitchState.On, "VisualGDB: NormalBuildDir=" + toolchain.ProjectDir + "/" + toolchain.BuildDirName);
            listener.LineReceived(executor, SwitchState.On, "VisualGDB: ESPIDFRoot=" + toolchain.SdkPathValue);
            executor.Start();
            return new CommandRunnerBase(executor);
        }

        /// <summary>
        /// Used as a Select delegate: the local folder of an input's source file.
        /// </summary>
        private string GetInputDirectory(CodeModel2.InputInfo input)
        {
            return Path.GetDirectoryName(this.owner.GetBrowseSettings(input.Source.Entry.FullPath).LocalPath);
        }

        private string ConvertToGdbPath(string path)
        {
            return this.owner.ToGdbPath(path);
        }

        /// <summary>
        /// Shared predicates and selectors passed as delegates in ParseCodeModel.
        /// </summary>
        [Serializable]
        private sealed class ModelFilters
        {
            public static readonly ModelFilters Instance2;

            static ModelFilters()
            {
                ModelFilters.Instance2 = new ModelFilters();
            }

            internal bool IsNonPrivateHeaderDir(string path)
            {
                return !CMakeProjectModel.IsSourceFile(path);
            }

            internal string GetFilePath(ComponentEntry entry)
            {
                return entry.k;
            }

            internal bool IsNotStaticLibrary(CodeModel2.ItemTreeNode node)
            {
                return !node.IsStaticLibrary;
            }

            /// <summary>
            /// The bootloader test lowercases first and so ignores case; the two libmain tests
            /// compare case-sensitively.
            /// </summary>
            internal bool IsBootloaderTarget(CodeModel2.ItemTreeNode node)
            {
                return PathUtil2.Canonicalize(node.Entry.FullPath).ToLower() == "bootloader";
            }

            internal bool IsElfTarget(CodeModel2.ItemTreeNode node)
            {
                return node.Entry.FullPath.EndsWith(".elf", StringComparison.InvariantCultureIgnoreCase);
            }

            internal bool IsLibmainTarget(CodeModel2.ItemTreeNode node)
            {
                return PathUtil2.Canonicalize(node.Entry.FullPath) == "libmain";
            }

            internal bool IsLibmainArchive(CodeModel2.ItemTreeNode node)
            {
                return PathUtil2.Canonicalize(node.Entry.FullPath) == "libmain";
            }

            internal bool IsPrimaryComponent(CodeModel2.ItemTreeNode node)
            {
                return (node.Model as ComponentRecord)?.IsPrimaryComponent ?? false;
            }
        }

        /// <summary>
        /// Resolves a header path against the component's importing project; component must be set
        /// before use.
        /// </summary>
        private sealed class ComponentFileMapper
        {
            public ComponentRecord component;

            internal ComponentEntry ResolveFile(string path)
            {
                return this.component.ImportingProject.c(path);
            }
        }

        /// <summary>
        /// Lists every file ("*") under a directory at the depth set in searchOption; searchOption
        /// must be set before use.
        /// </summary>
        private sealed class HeaderFileEnumerator
        {
            public SearchOption searchOption;

            internal IEnumerable<string> EnumerateHeaders(string directory)
            {
                return BuildSystemBase.EnumerateFiles(directory, "*", this.searchOption);
            }
        }
    }

    /// <summary>
    /// One selectable target for header discovery, wrapping the component info that
    /// AddIncludeDirectories later reads.
    /// </summary>
    private class AddContextTarget
    {
        public readonly EspIdfComponentHandler.ComponentInfo discovery;

        public AddContextTarget( EspIdfComponentHandler.ComponentInfo discovery )
        {
            this.discovery = discovery;
        }

        public override string ToString()
        {
            // The text is PathUtil2.ToFullPath applied to the target's path.
            return PathUtil2.ToFullPath(this.discovery.Target.FullPath);
        }
    }

    /// <summary>
    /// Shared predicates and selectors used by the project class.
    /// </summary>
    [Serializable]
    private sealed class Filters2
    {
        public static readonly Filters2 Instance2;

        static Filters2()
        {
            Filters2.Instance2 = new Filters2();
        }

        internal bool HasBuildOutput(ProjectAnalysisResult result)
        {
            return result.PrimaryTarget != null;
        }

        internal string GetHeaderDirectory(CodeModel2.SourceFileInfo file)
        {
            return PathUtil2.ParentDirectory(file.Entry.FullPath);
        }

        /// <summary>
        /// Compares case-insensitively with "sdkconfig.h", after PathUtil2.ToFullPath.
        /// </summary>
        internal bool IsSdkConfigHeader(MissingHeaderFile file)
        {
            return PathUtil2.ToFullPath(file.Name).ToLower() == "sdkconfig.h";
        }
    }

    /// <summary>
    /// Both fields must be set before ToRelativeIncludePath is called.
    /// </summary>
    private sealed class IncludePathMapper
    {
        public EspIdfComponentHandler.ComponentInfo target;
        public EspIdfProject owner;

        public IncludePathMapper()
        {
        }

        internal string ToRelativeIncludePath(AutoDiscoveredDirectory directory)
        {
            // Makes each directory relative to the component's MainDir and turns backslashes into
            // slashes, so a relative result of "inc\x" becomes "inc/x" for the makefile.
            return NativePath.GetRelativePath2(this.owner.GetBrowseSettings(this.target.MainDir).LocalPath, directory.OriginalDirectory, false).Replace('\\', '/');
        }
    }

    private readonly ESPIDFProjectSubsystemSettings espIdfSettings;
    private readonly ArduinoHeaderDiscovery adapter;
    private readonly ConfigurationCollection2 configurationStore;
    private SdkConfigHeaderTip discoveryTip;

    protected override string QueryingStatusText
    {
        get
        {
            return "Querying ESP-IDF code model...";
        }
    }

    /// <summary>
    /// Throws unless the settings hold ESP-IDF project settings. It then gives the project a GUID
    /// and default configurations, saving after each change, before the configuration store reads
    /// the configurations. The component handler is created last.
    /// </summary>
    public EspIdfProject( ExternalProjectImages images, VisualGDB.VisualGDBProjectSettings2 settings )
        :  base( images, settings )
    {
        this.espIdfSettings = ProjectSettings.Project as ESPIDFProjectSubsystemSettings;
        if (this.espIdfSettings == null)
        {
            throw new Exception(ProjectSettings.SavedFileName + " is not an ESP-IDF-based project");
        }

        this.adapter = new ArduinoHeaderDiscovery(this);

        // A missing ProjectModeSettings or an empty GUID both lead here; the new GUID is saved at
        // once.
        if ((this.espIdfSettings.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
        {
            if (this.espIdfSettings.ProjectModeSettings == null)
            {
                this.espIdfSettings.ProjectModeSettings = new ESPIDFProjectModeSettings();
            }

            this.espIdfSettings.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
            ProjectSettings.SaveOrThrow();
        }

        // A null or empty configuration list is replaced with the defaults and saved, so
        // ConfigurationCollection2 starts from them.
        if ((settings.Configurations?.Count ?? 0) == 0)
        {
            settings.Configurations = SettingsProvider.CreateDefaultConfigurations();
            ProjectSettings.SaveOrThrow();
        }

        this.configurationStore = new ConfigurationCollection2(this);
        this.configurationSource = this.configurationStore;
        codeModel = new EspIdfComponentHandler(this);
    }

    /// <summary>
    /// For property editing only, it lists each component's importing-project folder as a KConfig
    /// directory, taken from the current analysis results; a component used by several targets
    /// appears several times.
    /// </summary>
    override protected void ApplyBuildInfo( DeviceInfo configuration, IDELevelProjectInfoForBuilding info )
    {
        base.ApplyBuildInfo( configuration, info );

        if (info is IDELevelProjectInfoForPropertyEditing editingInfo)
        {
            var directories = new List<string>();

            foreach (var result in this.AnalysisResults.EnsureNotNull())
            {
                if (result.CodeModel?.Targets != null)
                {
                    foreach (var node in result.CodeModel.Targets.Values)
                    {
                        if (node.Model is ComponentRecord component)
                        {
                            directories.Add(this.GetBrowseSettings(component.ImportingProject.Path).LocalPath);
                        }
                    }
                }
            }

            editingInfo.KConfigDirectories = directories.ToArray();
        }
    }

    override protected bool IsComponentFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode node)
    {
        return IsMakefileOrBuildFile(node?.DisplayName);
    }

    public override AdvancedProjectModeSettingsBase AdvancedModeSettings
    {
        get
        {
            return this.ProjectModeSettings;
        }
    }

    /// <summary>
    /// The project's folder (where its Makefile and sdkconfig are).
    /// </summary>
    public override BrowseSettings ProjectLocation
    {
        get
        {
            // Without a project context, the folder of the project file is used as both paths.
            string dir = ProjectContext?.ProjectDirectory ?? Path.GetDirectoryName(ProjectFilePath);
            return new BrowseSettings(dir, dir, false);
        }
    }

    public ESPIDFProjectModeSettings ProjectModeSettings
    {
        get
        {
            return this.espIdfSettings.ProjectModeSettings;
        }
    }

    /// <summary>
    /// Like ToGdbPath, but throws a clear exception naming the project file when there is no
    /// project context.
    /// </summary>
    private string ToGdbPathChecked(string path)
    {
        var context = ProjectContext ?? throw new Exception("Missing project context for " + ProjectFilePath);
        return context.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(path, context.BuildEnv, false);
    }

    public  string ToGdbPath(string path)
    {
        return ProjectContext.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(path, ProjectContext.BuildEnv, false);
    }

    protected override ProjectBuildBase CreateCodeModelBuilder( DeviceInfo configuration, BuildEnvironment2 environment, BuildSystemBase.BuildRequest options )
    {
        return new EspIdfCodeModelProvider(this, environment);
    }

    /// <summary>
    /// Uses the first analysis result that has a primary target and throws when none has one.
    /// </summary>
    override protected BuildTarget2 CreateCodeModelTarget(ProjectAnalysisResult[] results)
    {
        var result = results.FirstOrDefault(Filters2.Instance2.HasBuildOutput) ?? throw new Exception("ESP-IDF code model did not report any ELF targets");
        return ElfBuildTarget.Create(result, result.PrimaryTarget);
    }

    /// <summary>
    /// ELF targets get an EspIdfProject2 node built with true, while CreateNodeFor builds it with
    /// false.
    /// </summary>
    override protected SourceItemNode CreateTargetNode( BuildTarget2 target )
    {
        if (target is ElfBuildTarget elfTarget)
        {
            return new EspIdfProject2(this, elfTarget, true);
        }

        return base.CreateTargetNode( target );
    }

    public override AnalysisResult CreateNodeFor(IIdentifiable item, NullSettingsSerializer serializer)
    {
        switch (item)
        {
            case FolderNodeSource components:
                return new ComponentsNode(this, components);
            case SpecialTargetsSource specialTargets:
                return new SpecialTargetsNode(this, specialTargets);
            case ElfBuildTarget elfTarget:
                return new EspIdfProject2(this, elfTarget, false);
            case ComponentTarget componentTarget:
                return new EspIdfMakeComponentNode(this, componentTarget);
        }

        return base.CreateNodeFor(item, serializer);
    }

    /// <summary>
    /// Uses the snapshot-based tracker whenever a project context exists, whatever quickCheck says.
    /// If that check throws, the error is logged and the base check decides.
    /// </summary>
    override public bool IsUpToDate(bool quickCheck, DeviceInfo configuration)
    {
        try
        {
            var context = ProjectContext;
            if (context != null)
            {
                var tracker = new ProjectStateTracker(context);
                return tracker.IsUpToDate();
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to perform a quick up-to-date check");
        }

        return base.IsUpToDate(quickCheck, configuration);
    }

    /// <summary>
    /// With useSourceDirectory, when all source files of the target share one parent directory,
    /// that directory is the base. Example: files "src/a.c" and "src/b.c" with "x.h" give
    /// "src/x.h"; files in two directories keep the target folder.
    /// </summary>
    override public string MatchesTarget( BuildTarget2 target, string relativePath, bool useSourceDirectory )
    {
        var baseDir = target.Folder.Path;

        if (useSourceDirectory)
        {
            var directories = target.SourceFiles.Select(Filters2.Instance2.GetHeaderDirectory).Distinct().ToArray();
            if (directories.Length == 1)
            {
                baseDir = directories[0];
            }
        }

        return PathUtil2.Combine( baseDir, relativePath );
    }

    /// <summary>
    /// Build targets get their templates first; a component.mk template is always added last.
    /// </summary>
    public void AddNewItems( object context, List<AddNewProjectItemWindow.Item> items )
    {
        if (context is BuildTarget target)
            CollectNewItemTemplates(target, items);
        items.Add( new AddNewProjectItemWindow.Item() { Name = "Make file", FileNameBase = "component.mk", Type = AddNewProjectItemWindow.ItemType.GenericFile, Tag = "" } );
    }

    /// <summary>
    /// True when PathUtil2.ToFullPath of the path, lowercased, is "makefile", or when
    /// PathUtil2.GetFullPathOrNull of it, lowercased, is ".mk" or ".projbuild". Null gives false.
    /// </summary>
    static public bool IsMakefileOrBuildFile(string path)
    {
        if (path == null)
        {
            return false;
        }

        var fileName = PathUtil2.ToFullPath(path).ToLower();
        if (fileName == "makefile")
        {
            return true;
        }

        var extension = PathUtil2.GetFullPathOrNull(path).ToLower();
        if (extension == ".mk" || extension == ".projbuild")
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// ProgramFlash is offered only on an ELF target's root (subPath null); otherwise it falls
    /// through to the base. The serial terminal also needs terminal settings and the Custom edition
    /// check, and RescanFolder is always refused.
    /// </summary>
    public override bool? GetCapability( ProjectTreeCommand command, BuildTarget2 target, string subPath )
    {
        switch (command)
        {
            case ProjectTreeCommand.OpenMapFile:
            case ProjectTreeCommand.OpenSmartTerminal:
                return true;
            case ProjectTreeCommand.ProgramFlash:
                if (target is ElfBuildTarget && subPath == null)
                {
                    return true;
                }

                break;

            case ProjectTreeCommand.OpenSerialTerminal:
                return ProjectSettings.DeviceTerminalSettings != null && EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false);

            case ProjectTreeCommand.OpenComponentMakefile:
                return target is ComponentTarget;
            case ProjectTreeCommand.RescanFolder:
                return false;
        }

        return base.GetCapability(command, target, subPath);
    }

    /// <summary>
    /// The toolchain is created before the switch, so every command, including the ones passed on
    /// to the base, throws when the subsystem or project context is missing.
    /// </summary>
    public override void ExecuteCommand( ProjectTreeCommand command, BuildTarget2 target, string subPath )
    {
        var provider = ProjectContext?.GetSubsystem<SettingsProvider>(false) ?? throw new Exception("Failed to determine build environment");
        var toolchain = provider.CreateEnvironment(ProjectContext ?? throw new Exception("No valid project context"));
        var path = target?.Folder?.Path;

        if (path != null && subPath != null)
        {
            path = PathUtil2.Combine(path, subPath);
        }

        // On an ELF target's root the path is cleared, so a shell opened from there gets a null
        // path.
        if (target is ElfBuildTarget && subPath == null)
        {
            path = null;
        }

        switch (command)
        {
            case ProjectTreeCommand.OpenSmartTerminal:
                toolchain.LaunchShell(path);
                return;
            case ProjectTreeCommand.ProgramFlash:
                // Passing false means a stale project is flashed without a prompt and without a
                // rebuild.
                this.OnValue(false);
                return;
            case ProjectTreeCommand.OpenComponentMakefile:
                // Finds component.mk in the component's importing project and throws when any link
                // in that chain is missing.
                var componentMakefile = ((target as ComponentTarget)?.Node?.Model as ComponentRecord)?.ImportingProject?.Combine("component.mk").FullPath;
                if (componentMakefile == null)
                {
                    throw new Exception("Failed to locate component.mk");
                }

                var browseSettings = this.GetBrowseSettings(componentMakefile);
                AppHost.ActionRunner.ActiveSession.Open(browseSettings.LocalPath, -1, -1, CsvOpenMode.OpenInEditor);
                return;
            case ProjectTreeCommand.OpenMapFile:
                var mapDir = Path.Combine(ProjectContext.BuildDirectory, toolchain.BuildDirName);
                // Opens the first *.map file in the build output folder and throws, asking for a
                // build, when there is none.
                var mapFile = Directory.GetFiles(mapDir, "*.map").FirstOrDefault() ?? throw new Exception("No map files in " + mapDir + ". Please build your project first.");
                AppHost.ActionRunner.ActiveSession.Open(mapFile, -1, -1, CsvOpenMode.OpenInEditor);
                return;

            case ProjectTreeCommand.OpenSerialTerminal:
                this.Complete();
                return;

            case ProjectTreeCommand.RescanFolder:
                this.codeModel.OnItemsChanged(target);
                return;
        }

        base.ExecuteCommand(command, target, subPath);
    }

    /// <summary>
    /// Flashes directly when the project is up to date. Otherwise null asks the user, true builds
    /// the solution and flashes from the build's callback, false flashes at once, and Cancel does
    /// nothing.
    /// </summary>
    public void OnValue(bool? answer)
    {
        if (!this.IsUpToDate(false, null))
        {
            CommonDialogResult result;
            if (answer.HasValue)
            {
                result = answer.Value ? CommonDialogResult.Yes : CommonDialogResult.No;
            }
            else
            {
                result = ErrorReporter.AskYesNoCancel(Path.GetFileNameWithoutExtension(ProjectFilePath) + " has changed since last build. Do you want to build it before programming?");
            }

            switch (result)
            {
                case CommonDialogResult.No:
                    break;
                case CommonDialogResult.Cancel:
                    return;
                case CommonDialogResult.Yes:
                    AppHost.ActionRunner.ActiveSession.BuildSolution(new Action(this.ProgramFlash));
                    return;
            }
        }

        this.ProgramFlash();
    }

    /// <summary>
    /// Opens the IDE's raw terminal on the device with the project's terminal settings.
    /// </summary>
    public void Complete()
    {
        AppHost.ActionRunner.ActiveSession.OpenDeviceTerminal(ProjectSettings.DeviceTerminalSettings, ProjectSettings, null, null);
    }

    /// <summary>
    /// The ESP-IDF MenuConfig command: the SDK's configuration editor (make menuconfig) of the
    /// project runs in a console window of its own, where the user edits sdkconfig; with
    /// waitForExit the call returns when the editor is closed.
    /// </summary>
    public void SetVisible(bool waitForExit)
    {
        var provider = ProjectContext?.GetSubsystem<SettingsProvider>(false) ?? throw new Exception("Failed to determine build environment");
        var toolchain = provider.CreateEnvironment(ProjectContext ?? throw new Exception("No valid project context"));
        var action = toolchain.CreateShellCommand("make menuconfig " + toolchain.BuildMakeArguments(null, null));
        var startInfo = new System.Diagnostics.ProcessStartInfo(action.Command, action.Arguments) { UseShellExecute = false, CreateNoWindow = false };
        if (!string.IsNullOrEmpty(action.WorkingDirectory))
            startInfo.WorkingDirectory = action.WorkingDirectory;
        foreach (var record in action.Environment?.Records ?? new List<ModifiedEnvirionment.Record>())
            startInfo.EnvironmentVariables[record.VariableName] = record.Value;
        using (var process = System.Diagnostics.Process.Start(startInfo))
        {
            if (waitForExit)
                process?.WaitForExit();
        }
    }

    /// <summary>
    /// Runs "make flash" and shows any failure, including a missing build environment, in an
    /// exception dialog instead of throwing.
    /// </summary>
    private void ProgramFlash()
    {
        try
        {
            // The device terminal stays paused for the whole flash run and is resumed even when the
            // run throws.
            using (AppHost.ActionRunner.ActiveSession?.PauseTerminalSession(null))
            {
                var provider = ProjectContext?.GetSubsystem<SettingsProvider>(false) ?? throw new Exception("Failed to determine build environment");
                var toolchain = provider.CreateEnvironment(ProjectContext ?? throw new Exception("No valid project context"));
                ProgramRunner.ExecuteAndCaptureOutput(toolchain.CreateShellCommand("make flash " + toolchain.BuildMakeArguments(null, null)), "Programming FLASH memory", "FLASH programming failed", new Nullable<HelpTopics.HelpTopic>());
            }
        }
        catch ( Exception ex )
        {
            Dialogs2.ShowException( ex );
        }
    }

    override public IDELevelProjectInfoForDebugging GetDebuggingInfo()
    {
        var info = base.GetDebuggingInfo();
        var provider = ProjectContext?.GetSubsystem<SettingsProvider>(false) ?? throw new Exception("Failed to determine build environment");
        var toolchain = provider.CreateEnvironment(ProjectContext ?? throw new Exception("No valid project context"));
        // The extra debug variables are the flash command line of the first analysis result; they
        // are null when that result is not an EspIdfGroup or has no flash arguments.
        info.AdditionalEmbeddedVariables = (this.AnalysisResults?.FirstOrDefault() as EspIdfGroup)?.FlashArguments?.GetCommandLine(ProjectContext ?? throw new Exception("Project context not set for ESP-IDF project"), toolchain, true);
        return info;
    }

    /// <summary>
    /// Builds one add-context listing every target that has component info. A target whose input
    /// file equals the given path (compared case-insensitively) becomes the selection, and when
    /// several match the last one wins. A target that throws is skipped.
    /// </summary>
    public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string path)
    {
        var targets = new List<object>();
        object selected = null;

        path = Path.GetFullPath(path);

        var handler = (EspIdfComponentHandler)codeModel;
        foreach (var entry in AnalysisResults?.FirstOrDefault()?.CodeModel?.Targets?.EnsureNotNull())
        {
            try
            {
                var componentInfo = handler.CreateComponentInfo(entry.Value);
                if (componentInfo.Target == null)
                {
                    continue;
                }

                var target = new AddContextTarget(componentInfo);
                foreach (var input in entry.Value.Inputs)
                {
                    var file = this.GetBrowseSettings(input.Source.Entry.FullPath);
                    if (System.StringComparer.InvariantCultureIgnoreCase.Compare(file.LocalPath, path) == 0)
                    {
                        selected = target;
                        break;
                    }
                }

                targets.Add(target);
            }
            catch
            {
            }
        }

        return new DiscoveredHeaderDirectoryAddContext[] {
            new DiscoveredHeaderDirectoryAddContext.SpecificTarget( DiscoveredHeaderDirectoryAddContext.TargetType.ESPIDF, targets.ToArray(), selected ) };
    }

    /// <summary>
    /// Appends the directories, relative to the component's MainDir, to COMPONENT_PRIV_INCLUDEDIRS
    /// in the selected component's properties file, then updates the project settings. Nothing
    /// happens when no ESP-IDF target is selected.
    /// </summary>
    public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, DiscoveredHeaderDirectoryAddContext context)
    {
        var mapper = new IncludePathMapper();
        mapper.owner = this;

        var target = (context as DiscoveredHeaderDirectoryAddContext.SpecificTarget)?.SelectedTarget as AddContextTarget;
        if (target?.discovery.Target == null)
        {
            return;
        }

        var handler = (EspIdfComponentHandler)codeModel;
        mapper.target = target.discovery;
        // Gets the variable with the append operator, inserting it before other content when it is
        // not there yet; new values are then combined with any already present.
        var setting = handler.GetMakefileVariable(mapper.target.PropertiesFile, "COMPONENT_PRIV_INCLUDEDIRS", null, Makefile.AssignmentOperator.Append, InsertPosition.Before);
        setting.Variables = ItemValue.Combine(setting.Variables, directories.ArraySelect(mapper.ToRelativeIncludePath));

        UpdateProjectSettings(true);
    }

    /// <summary>
    /// Only a missing sdkconfig.h gets the ESP-IDF tip; other missing headers go to the base.
    /// </summary>
    public override IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(MissingHeaderFile[] files, bool interactive)
    {
        var sdkConfigHeader = files?.FirstOrDefault(Filters2.Instance2.IsSdkConfigHeader);
        if (sdkConfigHeader != null)
        {
            // Created once and reused, so ResetDiscoveryTip refreshes the same tip the user saw.
            if (this.discoveryTip == null)
            {
                this.discoveryTip = new SdkConfigHeaderTip(this);
            }

            return this.discoveryTip;
        }

        return base.TryGetHighLevelHeaderDiscoveryTip(files, interactive);
    }

    public override void OnConfigurationInvalidated(GalleRio.CppEngine.ConfigurationInvalidatedProjectArgs args)
    {
        // A new code model may hold sdkconfig.h now: the tip is reset through AppHost.Invoke (on
        // the GUI thread) instead of inline, and the args go on as the base hands them.
        AppHost.Invoke(new Action(this.ResetDiscoveryTip));
        base.OnConfigurationInvalidated(args);
    }

    /// <summary>
    /// Does nothing when no tip has been created yet.
    /// </summary>
    private void ResetDiscoveryTip()
    {
        this.discoveryTip?.Refresh();
    }
}
