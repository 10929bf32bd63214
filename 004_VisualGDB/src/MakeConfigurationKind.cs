using System.IO;
using System.Linq;
using System.Text;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Interfaces.Plugins;
using ZalmeZa.Commands;

/// <summary>
/// The Makefile of a new project that the wizards make (ConfigurationLocator.Get&lt;MakeConfigurationKind&gt;()),
/// the make counterpart of CMakeConfigurationFactory.CreateProject: the Makefile builds the target
/// from the project's sources with the flags file of the configuration that make gets as CONFIG
/// (e.g. debug.mak for Debug), the files that MakeBuildProcess and the property pages read.
/// </summary>
internal class MakeConfigurationKind
{
	/// <summary>
	/// Makes the Makefile (one that the directory already has is kept) building targetName of the
	/// given type from the source files that the directory holds, and adds it to the project. The
	/// returned build file writes each configuration's flags file and makes its make settings.
	/// </summary>
	public IBuildConfiguration LoadOrCreateMakefile(IProjectEditContext context, string projectDirectory, string targetName, ProjectTargetType targetType, string makefileName)
	{
		string path = Path.Combine(projectDirectory, makefileName);
		if (!File.Exists(path))
		{
			Directory.CreateDirectory(projectDirectory);
			var sources = Directory.GetFiles(projectDirectory, "*", SearchOption.AllDirectories)
				.Where(f => CMakeProjectModel.IsSourceFile(f))
				.Select(f => f.Substring(projectDirectory.TrimEnd('\\', '/').Length + 1).Replace('\\', '/'))
				.OrderBy(f => f)
				.ToArray();

			string link;
			if (targetType == ProjectTargetType.StaticLibrary)
				link = "$(AR) -r $@ $(OBJECTS)";
			else if (targetType == ProjectTargetType.SharedLibrary)
				link = "$(LD) -shared -o $@ $(LDFLAGS) $(COMMONFLAGS) $(START_GROUP) $(OBJECTS) $(ADDITIONAL_LINKER_INPUTS) $(LIBRARY_LDFLAGS) $(END_GROUP)";
			else
				link = "$(LD) -o $@ $(LDFLAGS) $(COMMONFLAGS) $(START_GROUP) $(OBJECTS) $(ADDITIONAL_LINKER_INPUTS) $(LIBRARY_LDFLAGS) $(END_GROUP)";

			var sb = new StringBuilder();
			sb.AppendLine("# make CONFIG=<configuration> builds with the flags of <configuration>.mak (e.g. debug.mak).");
			sb.AppendLine("CONFIG ?= Debug");
			sb.AppendLine("include $(CONFIG).mak");
			sb.AppendLine();
			sb.AppendLine("TARGETNAME := " + targetName);
			sb.AppendLine("SOURCEFILES := " + string.Join(" ", sources));
			sb.AppendLine();
			sb.AppendLine("CC := gcc");
			sb.AppendLine("CXX := g++");
			sb.AppendLine("LD := $(CXX)");
			sb.AppendLine("AR := ar");
			sb.AppendLine("OBJCOPY := objcopy");
			sb.AppendLine();
			sb.AppendLine("PREPROCESSOR_FLAGS := $(addprefix -D,$(PREPROCESSOR_MACROS)) $(addprefix -I,$(INCLUDE_DIRS))");
			sb.AppendLine("LIBRARY_LDFLAGS := $(addprefix -L,$(LIBRARY_DIRS)) $(addprefix -l,$(LIBRARY_NAMES))");
			sb.AppendLine("ifneq ($(LINKER_SCRIPT),)");
			sb.AppendLine("LDFLAGS += -T$(LINKER_SCRIPT)");
			sb.AppendLine("endif");
			sb.AppendLine("OBJECTS := $(addprefix $(BINARYDIR)/,$(addsuffix .o,$(basename $(SOURCEFILES))))");
			sb.AppendLine();
			sb.AppendLine("all: $(BINARYDIR)/$(TARGETNAME)");
			sb.AppendLine();
			sb.AppendLine("$(BINARYDIR)/$(TARGETNAME): $(OBJECTS)");
			sb.AppendLine("\t" + link);
			sb.AppendLine();
			sb.AppendLine("$(BINARYDIR)/%.o: %.c");
			sb.AppendLine("\t@mkdir -p $(dir $@)");
			sb.AppendLine("\t$(CC) $(COMMONFLAGS) $(CFLAGS) $(PREPROCESSOR_FLAGS) -c $< -o $@");
			foreach (var ext in new[] { "cpp", "cc", "cxx" })
			{
				sb.AppendLine();
				sb.AppendLine("$(BINARYDIR)/%.o: %." + ext);
				sb.AppendLine("\t@mkdir -p $(dir $@)");
				sb.AppendLine("\t$(CXX) $(COMMONFLAGS) $(CXXFLAGS) $(PREPROCESSOR_FLAGS) -c $< -o $@");
			}
			foreach (var ext in new[] { "s", "S" })
			{
				sb.AppendLine();
				sb.AppendLine("$(BINARYDIR)/%.o: %." + ext);
				sb.AppendLine("\t@mkdir -p $(dir $@)");
				sb.AppendLine("\t$(CC) $(COMMONFLAGS) $(ASFLAGS) $(PREPROCESSOR_FLAGS) -c $< -o $@");
			}
			sb.AppendLine();
			sb.AppendLine("clean:");
			sb.AppendLine("\trm -rf $(BINARYDIR)");
			sb.AppendLine();
			sb.AppendLine(".PHONY: all clean");
			File.WriteAllText(path, sb.ToString());
		}

		if (context != null)
			context.RootFolder.AddFileByFullPath(path, null);

		return new MakefileBuildFile(path);
	}

	/// <summary>
	/// The Makefile of a new embedded project (the classic embedded wizard): the same Makefile as
	/// LoadOrCreateMakefile, with the device toolchain's tools (its prefix, such as arm-none-eabi-,
	/// before gcc, g++, ar and objcopy), a .bin and/or .hex file made from the executable after it
	/// is linked when asked for, and make running as many jobs at once as the machine has
	/// processors when multiThreaded is set. A Makefile that the directory already has is kept.
	/// </summary>
	public IBuildConfiguration GenerateMakefile(IProjectEditContext context, string projectDirectory, string targetName, LoadedBSP.ConfiguredMCU mcu, ProjectTargetType targetType, bool generateBin, bool generateHex, bool multiThreaded, string makefileName)
	{
		string path = Path.Combine(projectDirectory, makefileName);
		bool exists = File.Exists(path);
		var result = LoadOrCreateMakefile(context, projectDirectory, targetName, targetType, makefileName);
		if (exists)
			return result;

		var toolchain = mcu?.BSP?.Toolchain?.Toolchain;
		string prefix = toolchain?.Prefix ?? (string.IsNullOrEmpty(toolchain?.GNUTargetID) ? "" : toolchain.GNUTargetID + "-");
		var text = new StringBuilder(File.ReadAllText(path)
			.Replace("CC := gcc", "CC := " + prefix + "gcc")
			.Replace("CXX := g++", "CXX := " + prefix + "g++")
			.Replace("AR := ar", "AR := " + prefix + "ar")
			.Replace("OBJCOPY := objcopy", "OBJCOPY := " + prefix + "objcopy"));

		bool executable = targetType == ProjectTargetType.Executable;
		var images = new System.Collections.Generic.List<string>();
		if (executable && generateBin)
			images.Add("bin");
		if (executable && generateHex)
			images.Add("ihex");
		if (images.Count > 0)
		{
			text.AppendLine();
			text.AppendLine("all: " + string.Join(" ", images.Select(f => "$(BINARYDIR)/$(basename $(TARGETNAME))." + (f == "bin" ? "bin" : "hex"))));
			foreach (var format in images)
			{
				string ext = format == "bin" ? "bin" : "hex";
				text.AppendLine();
				text.AppendLine("$(BINARYDIR)/$(basename $(TARGETNAME))." + ext + ": $(BINARYDIR)/$(TARGETNAME)");
				text.AppendLine("	$(OBJCOPY) -O " + (format == "bin" ? "binary" : "ihex") + " $< $@");
			}
		}
		if (multiThreaded)
		{
			text.AppendLine();
			text.AppendLine("MAKEFLAGS += -j" + System.Environment.ProcessorCount);
		}
		File.WriteAllText(path, text.ToString());
		return result;
	}

	/// <summary>
	/// The Makefile as the build file of a new project: each configuration gets its flags file
	/// beside it (kept and updated where it exists) and make settings naming the Makefile and the
	/// configuration.
	/// </summary>
	class MakefileBuildFile : IBuildConfiguration
	{
		readonly string _Makefile;

		public MakefileBuildFile(string makefile)
		{
			_Makefile = makefile;
		}

		public BuildSubsystemSettingsBase CreateBuildSettings(IProjectEditContext ctx, IMakeConfiguration config, bool isDebug,
			ManagedToolchain toolchain, ToolFlags flags, CompilerSpecsProvider.ToolchainTestResult testResult,
			ToolchainType toolchainType, GlobalFlagsSettings settings, IConfigurationContext configurationContext, TestFrameworkSettings testFramework,
			RemoteHostSettings remoteHost)
		{
			string configurationName = isDebug ? "Debug" : "Release";
			string flagsFile = MakeBuildProcess.MakeFlagsMakefilePath(_Makefile, configurationName);

			// A new flags file names every variable that WriteExtendedFlags sets (it only replaces
			// existing ones).
			var mak = File.Exists(flagsFile) ? new Makefile(flagsFile) : new Makefile(flagsFile, new[]
			{
				"BINARYDIR := " + configurationName,
				"PREPROCESSOR_MACROS := ", "INCLUDE_DIRS := ", "LIBRARY_DIRS := ", "LIBRARY_NAMES := ",
				"ADDITIONAL_LINKER_INPUTS := ", "MACOS_FRAMEWORKS := ", "LINUX_PACKAGES := ",
				"CFLAGS := ", "CXXFLAGS := ", "ASFLAGS := ", "LDFLAGS := ", "COMMONFLAGS := ",
				"START_GROUP := ", "END_GROUP := ",
			});
			if (flags != null)
				mak.WriteExtendedFlags(new ToolFlagsExtendedLinkerGroups
				{
					PreprocessorMacros = flags.PreprocessorMacros,
					IncludeDirectories = flags.IncludeDirectories,
					AdditionalLibraryDirectories = flags.AdditionalLibraryDirectories,
					AdditionalLibraries = flags.AdditionalLibraries,
					AdditionalLinkerInputs = flags.AdditionalLinkerInputs,
					AdditionalFrameworks = flags.AdditionalFrameworks,
					LinuxPackages = flags.LinuxPackages,
					CFLAGS = flags.CFLAGS,
					CXXFLAGS = flags.CXXFLAGS,
					ASFLAGS = flags.ASFLAGS,
					LDFLAGS = flags.LDFLAGS,
					COMMONFLAGS = flags.COMMONFLAGS,
					LinkerScript = flags.LinkerScript,
				});
			mak.Save();

			if (ctx != null)
				ctx.RootFolder.AddFileByFullPath(flagsFile, null);

			return new MakeBuildSubsystemSettings
			{
				ToolchainID = toolchain.Key,
				MakeFilePathRelativeToSourceDir = Path.GetFileName(_Makefile),
				MakeConfigurationName = configurationName,
			};
		}
	}
}
