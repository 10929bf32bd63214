using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BSPEngine
{
    /// <summary>
    /// A BSP loaded from its folder, with the devices it supports.
    /// </summary>
    public class LoadedBSP
    {
        /// <summary>
        /// The toolchain that builds for the BSP's devices.
        /// </summary>
        public LoadedToolchain Toolchain;

        /// <summary>
        /// The package as its description file gives it.
        /// </summary>
        public BoardSupportPackage BSP;

        /// <summary>
        /// The folder of the package; the BSP_ROOT of its paths.
        /// </summary>
        public string Directory;

        /// <summary>
        /// The ID of the package this one was made from, when it was made from another one.
        /// </summary>
        public string OriginatingBSP;

        /// <summary>
        /// The devices of the package, each merged with its family.
        /// </summary>
        public List<LoadedMCU> MCUs = new List<LoadedMCU>();

        /// <summary>
        /// The $$SYS:...$$ variables of the package's paths that the program sets for a package it
        /// puts together (SYS:BSP_ROOT, SYS:BSP_ID, SYS:TOOLCHAIN_ROOT, ...).
        /// </summary>
        public Dictionary<string, string> SystemVariables = new Dictionary<string, string>();

        /// <summary>
        /// The name of the description file in a package folder.
        /// </summary>
        public const string PackageFileName = "BSP.xml";

        public override string ToString() => BSP?.PackageID ?? Directory;

        /// <summary>
        /// Reads the description file of the package in the given folder.
        /// </summary>
        public static BoardSupportPackage LoadBSPObject(string directory)
        {
            return XmlTools.LoadObject<BoardSupportPackage>(Path.Combine(directory, PackageFileName));
        }

        /// <summary>
        /// How the package was found: in the package tree, or by the FindBSP.props file of a
        /// project's own folder.
        /// </summary>
        public enum BSPSource
        {
            PackageTree,
            FindBSPPropsInLocalDirectory,
        }

        public BSPSource Source;

        /// <summary>
        /// Loads the package of a folder for a toolchain; null when the folder holds no BSP.xml. A
        /// description that cannot be read throws.
        /// </summary>
        public static LoadedBSP Load(BSPSummary summary, LoadedToolchain toolchain, BSPSource source = BSPSource.PackageTree)
        {
            if (!File.Exists(Path.Combine(summary.Directory, PackageFileName)))
                return null;
            var bsp = LoadBSPObject(summary.Directory);
            if (bsp == null)
                return null;
            var result = SynthesizeForToolchain(toolchain, summary.Directory, bsp);
            result.Source = source;
            return result;
        }

        /// <summary>
        /// A loaded package made from a description: one read from a package folder (Load), or
        /// one put together here from another vendor's device files.
        /// </summary>
        public static LoadedBSP SynthesizeForToolchain(LoadedToolchain toolchain, string directory = null, BoardSupportPackage bsp = null)
        {
            var result = new LoadedBSP { Toolchain = toolchain, Directory = directory, BSP = bsp };
            var families = new Dictionary<string, MCUFamily>();
            foreach (var family in bsp?.MCUFamilies ?? new MCUFamily[0])
                if (family?.ID != null)
                    families[family.ID] = family;

            foreach (var mcu in bsp?.SupportedMCUs ?? new MCU[0])
            {
                MCUFamily family = null;
                if (mcu.FamilyID != null)
                    families.TryGetValue(mcu.FamilyID, out family);
                result.MCUs.Add(new LoadedMCU { BSP = result, ExpandedMCU = Expand(mcu, family), MCUDefinitionFile = mcu.MCUDefinitionFile });
            }
            return result;
        }

        /// <summary>
        /// A copy of the device with the settings of its family before its own.
        /// </summary>
        static MCU Expand(MCU mcu, MCUFamily family)
        {
            if (family == null)
                return mcu;
            var result = mcu.ShallowCopy();
            result.CompilationFlags = (family.CompilationFlags ?? new ToolFlags()).Merge(mcu.CompilationFlags);
            result.AdditionalHeaderFiles = Combine(family.AdditionalHeaderFiles, mcu.AdditionalHeaderFiles);
            result.AdditionalSystemVars = Combine(family.AdditionalSystemVars, mcu.AdditionalSystemVars);
            return result;
        }

        public LoadedMCU FindMCUByID(string id)
        {
            return MCUs.FirstOrDefault(m => m.ExpandedMCU?.ID == id);
        }

        /// <summary>
        /// The debug method of the given ID from the debug package that the BSP carries in its own
        /// folder (an EDP.xml beside its BSP.xml); null when it carries none or none of that ID.
        /// </summary>
        public LoadedDebugMethod FindDebugMethodByID(string id)
        {
            if (id == null || Directory == null)
                return null;
            string packageFile = Path.Combine(Directory, "EDP.xml");
            if (!File.Exists(packageFile))
                return null;
            var methods = new List<LoadedDebugMethod>();
            LoadedDebugMethod.LoadMethodsFromPackage(Directory, packageFile, methods);
            return methods.FirstOrDefault(m => m.Method.ID == id);
        }

        /// <summary>
        /// Two sets of command-line flags as one, separated by a space; an empty side gives the
        /// other one.
        /// </summary>
        public static string Combine(string first, string second) => Combine(first, second, " ");

        public static string Combine(string first, string second, string separator)
        {
            if (string.IsNullOrEmpty(first))
                return second;
            if (string.IsNullOrEmpty(second))
                return first;
            return first + separator + second;
        }

        /// <summary>
        /// The items of both lists, first the first one's; a null list counts as empty, and two
        /// null lists give null.
        /// </summary>
        public static T[] Combine<T>(T[] first, IEnumerable<T> second)
        {
            if (second == null)
                return first;
            if (first == null)
                return second.ToArray();
            return first.Concat(second).ToArray();
        }

        /// <summary>
        /// A device of the BSP with its inherited settings expanded.
        /// </summary>
        /// <summary>
        /// An installed framework package (EFP.xml) and its folder.
        /// </summary>
        public class LoadedEFP
        {
            public string Directory;
            public EmbeddedFrameworkPackage Package;

            public override string ToString() => Package?.PackageID ?? Directory;
        }

        public class LoadedMCU
        {
            public MCU ExpandedMCU;
            public LoadedBSP BSP;

            /// <summary>
            /// The register definition file of the device (the MCU's MCUDefinitionFile).
            /// </summary>
            public string MCUDefinitionFile;
        }

        /// <summary>
        /// A debug method as an installed embedded debug package (EDP.xml) offers it, with the
        /// package and the folder it came from.
        /// </summary>
        public class LoadedDebugMethod
        {
            public readonly DebugMethod Method;
            public readonly EmbeddedDebugPackage Package;
            public readonly string Directory;

            public LoadedDebugMethod(DebugMethod method, EmbeddedDebugPackage package, string directory)
            {
                Method = method;
                Package = package;
                Directory = directory;
            }

            /// <summary>
            /// Reads the package description and adds each method it offers to the list.
            /// </summary>
            public static void LoadMethodsFromPackage(string directory, string packageFile, List<LoadedDebugMethod> result)
            {
                var package = XmlTools.LoadObject<EmbeddedDebugPackage>(packageFile);
                foreach (var method in package?.SupportedDebugMethods ?? new DebugMethod[0])
                    if (method != null)
                        result.Add(new LoadedDebugMethod(method, package, directory));
            }

            public override string ToString() => Method?.ToString() ?? Directory;

            static bool _ResolverInstalled;

            /// <summary>
            /// Lets plug-in assemblies (debug methods, project importers) that were built against
            /// the BSP engine's own assembly find it, and the assemblies already loaded, by their
            /// simple names: the engine is compiled into the core here. Installed once.
            /// </summary>
            public static void InstallAssemblyResolver()
            {
                lock (typeof(LoadedDebugMethod))
                {
                    if (_ResolverInstalled)
                        return;
                    _ResolverInstalled = true;
                }
                AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                {
                    string name = new AssemblyName(args.Name).Name;
                    if (string.Equals(name, "BSPEngine", StringComparison.OrdinalIgnoreCase))
                        return typeof(LoadedBSP).Assembly;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        if (string.Equals(asm.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                            return asm;
                    return null;
                };
            }
        }

        /// <summary>
        /// A device together with the values that the project chose for its properties.
        /// </summary>
        public class ConfiguredMCU
        {
            public readonly LoadedMCU MCU;
            public readonly Dictionary<string, string> Configuration;

            public ConfiguredMCU(LoadedMCU mcu, Dictionary<string, string> configuration)
            {
                MCU = mcu;
                Configuration = configuration ?? new Dictionary<string, string>();
            }

            public MCU ExpandedMCU => MCU?.ExpandedMCU;
            public LoadedBSP BSP => MCU?.BSP;

            /// <summary>
            /// The Pico SDK of the toolchain that brings the SDK's build environment itself (the
            /// Pico SDK subsystem then leaves its own SDK and compiler setup out); null where the
            /// project sets that environment up. No toolchain of the tree brings one
            /// (IEnvironmentModifierToolchain has no members), so none is set.
            /// </summary>
            public ToolchainBase.EmbeddedSdkInfo EmbeddedSDK;

            /// <summary>
            /// Whether the device definition gives a memory layout (its memory map, or its FLASH and
            /// RAM regions), so that no linker script has to be read for one.
            /// </summary>
            public bool HasMemoryLayout => ExpandedMCU?.GetEffectiveMemoryMap() != null;

            /// <summary>
            /// The $$...$$ variables that the device's strings are expanded with for a build: the
            /// package's system variables, its folder, ID and toolchain, the device's ID, the
            /// framework and test framework folders, and the values chosen for the device's
            /// properties (these last, so a property value replaces a system value of its name).
            /// </summary>
            public Dictionary<string, string> BuildSystemDictionary(SystemDirectories directories)
            {
                var result = new Dictionary<string, string>(BSP?.SystemVariables ?? new Dictionary<string, string>());
                if (BSP?.Directory != null)
                    result["SYS:BSP_ROOT"] = BSP.Directory.Replace('\\', '/');
                if (BSP?.BSP?.PackageID != null)
                    result["SYS:BSP_ID"] = BSP.BSP.PackageID;
                if (BSP?.Toolchain?.Directory != null)
                    result["SYS:TOOLCHAIN_ROOT"] = BSP.Toolchain.Directory.Replace('\\', '/');
                if (ExpandedMCU?.ID != null)
                    result["SYS:MCU_ID"] = ExpandedMCU.ID;
                if (directories.EFPBase != null)
                    result["SYS:EFP_BASE"] = directories.EFPBase.Replace('\\', '/');
                if (directories.TestFWBase != null)
                    result["SYS:TESTFW_BASE"] = directories.TestFWBase.Replace('\\', '/');
                foreach (var kv in Configuration)
                    result[kv.Key] = kv.Value;
                return result;
            }

            /// <summary>
            /// The device's compilation flags with their $$...$$ variables expanded (a variable
            /// missing from <paramref name="variables"/> is taken from <paramref name="defaults"/>).
            /// </summary>
            public ToolFlags ExpandToolFlags(IDictionary<string, string> variables, IDictionary<string, string> defaults)
            {
                var flags = ExpandedMCU?.CompilationFlags;
                if (flags == null)
                    return new ToolFlags();
                return new ToolFlags
                {
                    PreprocessorMacros = VariableHelper.ExpandVariables(flags.PreprocessorMacros, variables, defaults),
                    IncludeDirectories = VariableHelper.ExpandVariables(flags.IncludeDirectories, variables, defaults),
                    AdditionalLibraryDirectories = VariableHelper.ExpandVariables(flags.AdditionalLibraryDirectories, variables, defaults),
                    AdditionalLibraries = VariableHelper.ExpandVariables(flags.AdditionalLibraries, variables, defaults),
                    AdditionalLinkerInputs = VariableHelper.ExpandVariables(flags.AdditionalLinkerInputs, variables, defaults),
                    AdditionalFrameworks = flags.AdditionalFrameworks,
                    LinuxPackages = flags.LinuxPackages,
                    CFLAGS = VariableHelper.ExpandVariables(flags.CFLAGS, variables, defaults),
                    CXXFLAGS = VariableHelper.ExpandVariables(flags.CXXFLAGS, variables, defaults),
                    ASFLAGS = VariableHelper.ExpandVariables(flags.ASFLAGS, variables, defaults),
                    LDFLAGS = VariableHelper.ExpandVariables(flags.LDFLAGS, variables, defaults),
                    COMMONFLAGS = VariableHelper.ExpandVariables(flags.COMMONFLAGS, variables, defaults),
                    LinkerScript = VariableHelper.ExpandVariables(flags.LinkerScript, variables, defaults),
                };
            }
        }
    }
}
