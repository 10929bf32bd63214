using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using VisualGDB.Backend;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend
{
    /// <summary>
    /// What VitisWorkspaceScanner found in a Vitis workspace directory: the application projects,
    /// the system projects, the platforms with their domains and BSPs, and the platforms that the
    /// applications refer to from outside the workspace.
    /// </summary>
    public class ParsedVitisWorkspace : IIdentifiable
    {
        public string FullPath;
        public List<ParsedApp> Apps = new List<ParsedApp>();
        public List<ParsedSystem> Systems = new List<ParsedSystem>();
        public List<ParsedPlatform> Platforms = new List<ParsedPlatform>();
        public List<BSPLibrary> Libraries = new List<BSPLibrary>();
        public List<ParsedExternalPlatform> ExternalPlatforms = new List<ParsedExternalPlatform>();

        public string UniqueID => "workspace:" + FullPath;

        public IEnumerable<Domain> AllDomains => Platforms.SelectMany(p => p.DomainGroups ?? new DomainGroup[0]).SelectMany(g => g.Domains);

        /// <summary>
        /// Whether a platform of the workspace has a first-stage boot loader domain (see
        /// ParsedPlatform.FSBLDomain), which a debug session loads before the application.
        /// </summary>
        public bool HasBootloader => Platforms.Any(p => p.FSBLDomain != null);

        /// <summary>
        /// Every target with source files: the applications and the applications built into the
        /// domains.
        /// </summary>
        public IEnumerable<ParsedTarget> AllTargets => Apps.Cast<ParsedTarget>().Concat(AllDomains.Select(d => d.BuiltInApp).Where(a => a != null));

        /// <summary>
        /// Points the platforms, systems, applications and domains back at what contains them.
        /// </summary>
        public void SetupBackLinks()
        {
            foreach (var app in Apps)
                app.ContainingWorkspace = this;
            foreach (var system in Systems)
                system.ContainingWorkspace = this;
            foreach (var platform in Platforms)
            {
                platform.ContainingWorkspace = this;
                foreach (var group in platform.DomainGroups ?? new DomainGroup[0])
                    foreach (var domain in group.Domains)
                    {
                        domain.ContainingPlatform = platform;
                        if (domain.BuiltInApp != null)
                            domain.BuiltInApp.ContainingDomain = domain;
                    }
            }
        }

        /// <summary>
        /// The platform whose file the application names, or null. Applications and systems name
        /// the platform's exported .xpfm file, which lies under the platform project's directory
        /// (export/&lt;name&gt;/&lt;name&gt;.xpfm next to platform.spr).
        /// </summary>
        public ParsedPlatform TryLookupPlatformForApp(ParsedApp app) => TryLookupPlatformByFile(app?.Platform);

        public ParsedPlatform TryLookupPlatformForSystem(ParsedSystem system) => TryLookupPlatformByFile(system?.PlatformFile);

        /// <summary>
        /// Whether the tree lists the systems, the domains' built-in apps and the imported apps at
        /// the workspace's root rather than under each platform: so it does unless the workspace
        /// has several platforms and every system is built for one of them.
        /// </summary>
        public bool ShowPlatformContentsOnRootLevel => Platforms.Count < 2 || Systems.Any(s => TryLookupPlatformForSystem(s) == null);

        static readonly (System.Text.RegularExpressions.Regex Instance, string Format)[] DebuggableCPUNames =
        {
            (new System.Text.RegularExpressions.Regex("cortexa9_([0-9]+)$"), "ARM Cortex-A9 MPCore #{0}"),
            (new System.Text.RegularExpressions.Regex("cortexa53_([0-9]+)$"), "Cortex-A53 #{0}"),
            (new System.Text.RegularExpressions.Regex("cortexa72_([0-9]+)$"), "Cortex-A72 #{0}"),
            (new System.Text.RegularExpressions.Regex("cortexr5_([0-9]+)$"), "Cortex-R5 #{0}"),
            (new System.Text.RegularExpressions.Regex("microblaze_([0-9]+)$"), "MicroBlaze #{0}"),
        };

        /// <summary>
        /// The name under which the debugger's target list shows the CPU of a hardware design
        /// (such as "ps7_cortexa9_0", which it lists as "ARM Cortex-A9 MPCore #0"); a CPU of
        /// another kind keeps its instance name, null stays null.
        /// </summary>
        public static string TranslateCPUInstanceToDebuggableCPUName(string cpuInstance)
        {
            if (cpuInstance == null)
                return null;
            foreach (var rule in DebuggableCPUNames)
            {
                var m = rule.Instance.Match(cpuInstance);
                if (m.Success)
                    return string.Format(rule.Format, m.Groups[1].Value);
            }
            return cpuInstance;
        }

        /// <summary>
        /// The files that building the workspace makes, each with the files it is made from: what
        /// each platform builds (see ParsedPlatform.GetBuiltArtifacts), then the applications
        /// (their ELF files or library archives).
        /// </summary>
        public List<BuildArtifact> GetAllArtifacts(VitisToolchain installation)
        {
            var result = new List<BuildArtifact>();
            foreach (var platform in Platforms)
                platform.GetBuiltArtifacts(installation, result);
            foreach (var app in Apps)
                app.GetBuiltArtifacts(installation, result);
            return result;
        }

        /// <summary>
        /// The toolchain (e.g. "arm-none-eabi") that builds an application: the one of the BSP of
        /// the app's domain on its platform (same CPU, the same OS first), else the one the Vitis
        /// rules give for the CPU.
        /// </summary>
        public string LookupToolchainForApp(ParsedApp app)
        {
            var domains = (TryLookupPlatformForApp(app)?.DomainGroups ?? new DomainGroup[0])
                .SelectMany(g => g.Domains)
                .Where(d => d.CPUName != null && (d.CPUName == app.CPU || d.CPUName == app.CPUInstance))
                .ToArray();
            var domain = domains.FirstOrDefault(d => d.OS == app.OS) ?? domains.FirstOrDefault();
            return domain?.BSP?.ToolchainTarget ?? (app.CPU == null ? null : XilinxRules.Instance.CPURules?.FirstOrDefault(r => r.Regex.IsMatch(app.CPU))?.ToolchainTarget);
        }

        ParsedPlatform TryLookupPlatformByFile(string platformFile)
        {
            if (string.IsNullOrEmpty(platformFile))
                return null;
            var fullPath = Path.GetFullPath(platformFile);
            return Platforms.FirstOrDefault(p => p.IsPlatformFile(fullPath, false)) ?? Platforms.FirstOrDefault(p => p.IsPlatformFile(fullPath, true));
        }

        /// <summary>
        /// A directory as the scanner saw it: the names of the files it kept and the subdirectories
        /// that hold any of them.
        /// </summary>
        public class FolderSnapshot
        {
            public string FullPath;
            public List<string> Files = new List<string>();
            public List<FolderSnapshot> Subfolders = new List<FolderSnapshot>();

            /// <summary>
            /// Full paths of all files, this directory first.
            /// </summary>
            public IEnumerable<string> GetAllFiles()
            {
                return Files.Select(f => Path.Combine(FullPath, f)).Concat(Subfolders.SelectMany(s => s.GetAllFiles()));
            }
        }

        /// <summary>
        /// Something built from sources under BaseDirectory: an application, a library of a BSP or
        /// an application built into a domain.
        /// </summary>
        public class ParsedTarget : BuildTarget, IIdentifiable, IItemOwner
        {
            public string Name;
            public string BaseDirectory;
            public FolderSnapshot SourceFiles;
            public FolderSnapshot HeaderFiles;
            public List<string> RelativeIncludeDirs = new List<string>();
            public List<string> PreprocessorMacros = new List<string>();

            public virtual string FullPath => BaseDirectory;

            public virtual string UniqueID => GetType().Name + ":" + BaseDirectory;

            public virtual string LinkerScript => null;

            public IEnumerable<string> GetAllSourceFiles() => SourceFiles?.GetAllFiles() ?? Enumerable.Empty<string>();

            public IEnumerable<string> GetAllHeaderFiles() => HeaderFiles?.GetAllFiles() ?? Enumerable.Empty<string>();
        }

        public class ParsedApp : ParsedTarget
        {
            public string ProjectFile;
            public string CPU;
            public string System;
            public string CPUInstance;
            public string OS;
            public bool IsLibrary;
            public string SourceDirectory;
            public string Platform;
            public ParsedVitisWorkspace ContainingWorkspace;
            public FolderSnapshot AllLinkerScripts;
            public List<ParsedAppConfiguration> Configurations = new List<ParsedAppConfiguration>();
            public ParsedAppConfiguration ActiveConfiguration;
            public readonly PendingAppChanges PendingChanges = new PendingAppChanges();

            /// <summary>
            /// The resources that the Eclipse project file links from outside the app directory.
            /// </summary>
            public EclipseResource[] OutOfTreeSources = new EclipseResource[0];

            public string EclipseProjectFile => Path.Combine(BaseDirectory, ".project");

            /// <summary>
            /// Whether the app's Eclipse project builds C++ (has the C++ nature); an app without a
            /// project file counts as C only.
            /// </summary>
            public bool SupportsCPP => File.Exists(EclipseProjectFile) && EclipseProjectFileExtensions.HasCppNature(EclipseProjectFile);

            /// <summary>
            /// The name under which the debugger lists the CPU that the app runs on.
            /// </summary>
            public string DebuggableCPUName => TranslateCPUInstanceToDebuggableCPUName(CPUInstance);

            /// <summary>
            /// Adds what the app's active configuration builds (its ELF file or library archive),
            /// made from the app's sources, headers and linker script by the makefile that Vitis
            /// generated in the configuration's build directory (make of the installation, with
            /// the app's toolchain first on the path); nothing without an active configuration.
            /// </summary>
            public void GetBuiltArtifacts(VitisToolchain installation, List<BuildArtifact> result)
            {
                if (FullPath == null)
                    return;
                var inputs = GetAllSourceFiles().Concat(GetAllHeaderFiles());
                if (LinkerScript != null)
                    inputs = inputs.Concat(new[] { LinkerScript });
                var artifact = new BuildArtifact { Title = Name, Path = FullPath, Inputs = inputs.ToArray() };
                string buildDirectory = ActiveConfiguration.BuildSubdirectory;
                artifact.Makefiles = new[] { Path.Combine(buildDirectory, "makefile") };
                if (installation?.Installation.MakePath != null)
                {
                    var toolchain = installation.FindToolchain(ContainingWorkspace?.LookupToolchainForApp(this));
                    artifact.BuildCommand = new ZalmeZa.Commands.CommandLineAction
                    {
                        Command = installation.Installation.MakePath,
                        Arguments = "all",
                        WorkingDirectory = buildDirectory,
                        Environment = installation.BuildEnvironment(toolchain.RootDirectory == null ? null : toolchain.BinDirectory),
                    };
                }
                result.Add(artifact);
            }

            /// <summary>
            /// The ELF file the active configuration builds (what a debug session loads); null
            /// without an active configuration.
            /// </summary>
            public override string FullPath
            {
                get
                {
                    var cfg = ActiveConfiguration;
                    if (string.IsNullOrEmpty(cfg?.BuildSubdirectory) || string.IsNullOrEmpty(cfg.OutputName))
                        return null;
                    return Path.Combine(cfg.BuildSubdirectory, cfg.OutputName);
                }
            }

            /// <summary>
            /// The active configuration's linker script, resolved against the app directory.
            /// </summary>
            public override string LinkerScript
            {
                get
                {
                    var script = ActiveConfiguration?.LinkerScript;
                    if (string.IsNullOrEmpty(script))
                        return null;
                    return Path.GetFullPath(Path.Combine(SourceDirectory ?? BaseDirectory, script));
                }
            }

            /// <summary>
            /// Reads the linked resources of the Eclipse project file again. A missing or broken file
            /// gives none.
            /// </summary>
            public void LoadOutOfTreeSources()
            {
                var result = new List<EclipseResource>();
                try
                {
                    if (File.Exists(EclipseProjectFile))
                    {
                        var doc = new XmlDocument();
                        doc.Load(EclipseProjectFile);
                        foreach (XmlElement link in doc.SelectNodes("/projectDescription/linkedResources/link"))
                            result.Add(new EclipseResource
                            {
                                Name = link["name"]?.InnerText,
                                Type = link["type"]?.InnerText,
                                RelativePath = link["location"]?.InnerText ?? link["locationURI"]?.InnerText,
                            });
                    }
                }
                catch
                {
                    result.Clear();
                }
                OutOfTreeSources = result.ToArray();
            }
        }

        /// <summary>
        /// Changes to an application's files made in the project tree and not yet written to the
        /// Vitis project.
        /// </summary>
        public class PendingAppChanges
        {
            public readonly List<string> AddedFiles = new List<string>();
            public readonly List<string> AddedDirectories = new List<string>();

            /// <summary>
            /// Full path of a file => its new name, or null when the file was removed.
            /// </summary>
            public readonly Dictionary<string, string> RenamedFiles = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            public void AddPath(string fullPath)
            {
                if (!AddedFiles.Contains(fullPath, StringComparer.InvariantCultureIgnoreCase))
                    AddedFiles.Add(fullPath);
            }

            public void BindFile(string directory, string name)
            {
                var path = Path.Combine(directory, name);
                if (!AddedDirectories.Contains(path, StringComparer.InvariantCultureIgnoreCase))
                    AddedDirectories.Add(path);
            }

            public void RecordRename(string fullPath, string newName)
            {
                RenamedFiles[fullPath] = newName;
            }

            public void QueueFileCopy(string fullPath, string newName) => RecordRename(fullPath, newName);
        }

        public class ParsedAppConfiguration
        {
            public string Name;
            public string Class;
            public string OutputName;
            public string BuildSubdirectory;
            public string LinkerScript;
            public List<string> IncludeDirectories = new List<string>();
            public List<string> PreprocessorMacros = new List<string>();
        }

        public class ParsedSystem
        {
            public string ProjectFile;
            public string Name;
            public string PlatformFile;
            public string SysConfig;
            public ParsedVitisWorkspace ContainingWorkspace;
            public List<ParsedSystemConfiguration> Configurations = new List<ParsedSystemConfiguration>();
            public ParsedSystemConfiguration ActiveConfiguration;
        }

        public class ParsedSystemConfiguration
        {
            public string Name;
            public List<ParsedApplicationMapping> AppMappings = new List<ParsedApplicationMapping>();
        }

        public class ParsedApplicationMapping
        {
            public string AppName;
            public string AppConfig;
            public string DomainName;
        }

        public class ParsedPlatform : IIdentifiable
        {
            public string Name;
            public string DeviceType;
            public string PlatformFile;
            public string XSAFile;
            public DomainGroup[] DomainGroups = new DomainGroup[0];
            public ParsedVitisWorkspace ContainingWorkspace;

            public string UniqueID => "platform:" + (PlatformFile ?? Name);

            /// <summary>
            /// The domain that builds the platform's first-stage boot loader (zynq_fsbl,
            /// zynqmp_fsbl), named as XSCT names the boot domains; null when there is none.
            /// </summary>
            public Domain FSBLDomain => DomainGroups?.SelectMany(g => g.Domains).FirstOrDefault(d => d.Name?.EndsWith("_fsbl", StringComparison.OrdinalIgnoreCase) == true);

            /// <summary>
            /// Adds what building the platform makes: the library of each processor directory of
            /// each domain's BSP (lib/libxil.a, made from the BSP libraries' sources and headers)
            /// and the application built into a domain (such as its boot loader).
            /// </summary>
            public void GetBuiltArtifacts(VitisToolchain installation, List<BuildArtifact> result)
            {
                foreach (var domain in (DomainGroups ?? new DomainGroup[0]).SelectMany(g => g.Domains))
                {
                    foreach (var dir in domain.BSP?.ProcessorDirectories ?? new BSPProcessorDirectory[0])
                    {
                        if (dir.Path == null)
                            continue;
                        result.Add(new BuildArtifact
                        {
                            Title = "BSP for " + domain.Name,
                            Path = System.IO.Path.Combine(dir.Path, "lib", "libxil.a"),
                            Inputs = dir.Libraries.SelectMany(l => l.GetAllSourceFiles().Concat(l.GetAllHeaderFiles())).ToArray(),
                        });
                    }
                    if (domain.BuiltInApp?.FullPath != null)
                        result.Add(new BuildArtifact { Title = domain.BuiltInApp.Name ?? domain.Name, Path = domain.BuiltInApp.FullPath, Inputs = domain.BuiltInApp.GetAllSourceFiles().ToArray() });
                }
            }

            /// <summary>
            /// Whether the file is this platform's file or (withExports) a file under its directory,
            /// such as the exported .xpfm that applications and systems name.
            /// </summary>
            internal bool IsPlatformFile(string fullPath, bool withExports)
            {
                if (PlatformFile == null)
                    return false;
                var own = Path.GetFullPath(PlatformFile);
                if (string.Equals(own, fullPath, StringComparison.OrdinalIgnoreCase))
                    return true;
                return withExports && fullPath.StartsWith(Path.GetDirectoryName(own) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Whether an application or system project that XSCT reports is built for this platform.
            /// </summary>
            public bool ContainsProject(VitisTypes.ProjectProperties project)
            {
                if (string.IsNullOrEmpty(project?.Platform))
                    return false;
                if (project.Platform == Name)
                    return true;
                return IsPlatformFile(Path.GetFullPath(project.Platform.Replace('/', Path.DirectorySeparatorChar)), true);
            }
        }

        /// <summary>
        /// The domains of a platform that run on one CPU.
        /// </summary>
        public class DomainGroup : IIdentifiable
        {
            public string CPUName;
            public List<Domain> Domains = new List<Domain>();

            public string UniqueID => "cpu:" + CPUName;
        }

        public class Domain : IIdentifiable, IItemOwner
        {
            public string Name;
            public string CPUName;
            public string OS;
            public string Type;
            public string Architecture;
            public string RootDirectory;
            public BSP BSP;
            public SpecialApp BuiltInApp;
            public ParsedPlatform ContainingPlatform;

            public string UniqueID => "domain:" + Name;

            public VitisTypes.DomainDescriptor MakeDescriptor() => new VitisTypes.DomainDescriptor { PlatformName = ContainingPlatform?.Name, DomainName = Name, BSPRoot = BSP?.Root };
        }

        /// <summary>
        /// An application that a domain builds itself (such as a boot loader), read from its
        /// makefile.
        /// </summary>
        public class SpecialApp : ParsedTarget
        {
            public string OutputName;
            public string RawLinkerScript;
            public Domain ContainingDomain;

            public override string LinkerScript => string.IsNullOrEmpty(RawLinkerScript) ? null : Path.GetFullPath(Path.Combine(BaseDirectory, RawLinkerScript));

            /// <summary>
            /// The ELF file the platform builds (the makefile's EXEC in its directory, e.g. the
            /// first-stage boot loader that a debug session loads before the application).
            /// </summary>
            public override string FullPath => string.IsNullOrEmpty(OutputName) ? BaseDirectory : Path.Combine(BaseDirectory, OutputName);
        }

        public class BSP
        {
            public string Root;
            public string Processor;
            public string CompilerExeName;

            /// <summary>
            /// The toolchain that the BSP's makefile names, as VitisToolchain names it: the compiler
            /// without "-gcc" (e.g. "arm-none-eabi-gcc" gives "arm-none-eabi").
            /// </summary>
            public string ToolchainTarget
            {
                get
                {
                    var name = CompilerExeName;
                    if (string.IsNullOrEmpty(name))
                        return null;
                    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        name = name.Substring(0, name.Length - 4);
                    return name.EndsWith("-gcc") ? name.Substring(0, name.Length - 4) : name;
                }
            }
            public BSPProcessorDirectory[] ProcessorDirectories = new BSPProcessorDirectory[0];

            /// <summary>
            /// True when a processor directory has too few headers to be a generated BSP.
            /// </summary>
            public bool IsMissingIncludes => ProcessorDirectories.Any(d => !d.IncludeDirectoryIsComplete);
        }

        public class BSPProcessorDirectory
        {
            public string Path;
            public FolderSnapshot IncludeDirectory;
            public bool IncludeDirectoryIsComplete;
            public List<BSPLibrary> Libraries = new List<BSPLibrary>();
        }

        public class BSPLibrary : ParsedTarget
        {
            public string Version;
        }

        /// <summary>
        /// A platform that applications refer to, read from its metadata file.
        /// </summary>
        public class ParsedExternalPlatform
        {
            public string PlatformFile;
            public List<HardwareConfiguration> HardwareConfigurations = new List<HardwareConfiguration>();
            public List<SoftwareConfiguration> SoftwareConfigurations = new List<SoftwareConfiguration>();
        }

        public class HardwareConfiguration
        {
            public string XSAFile;
        }

        public class SoftwareConfiguration
        {
            public string BaseDirectory;
            public string DefaultConfiguration;
            public SystemConfiguration[] Configurations = new SystemConfiguration[0];
        }

        public class SystemConfiguration
        {
            public string Name;
            public string DefaultProcessorGroup;
            public ExternalProcessorGroup[] ProcessorGroups = new ExternalProcessorGroup[0];
        }

        public class ExternalProcessorGroup
        {
            public string Name;
            public string CPUInstance;
            public string CPUType;
            public ExternalOS[] OSes = new ExternalOS[0];
        }

        public class ExternalOS
        {
            public string Name;
            public string[] IncludePaths;
        }
    }
}
