/*
 * Describes one toolchain and resolves the paths of its tools, such as the compilers, GDB, make,
 * ninja, the linker, objcopy, ar, gcov and cmake, into an array indexed by KnownToolchainTool. The
 * constructor sets up state in a fixed order: the host path mode, then the normalized root, the
 * environment, and then the tool paths. GCC, G++ and GDB are filled before the other tools because
 * the prefix guessed from them supplies the objcopy, ar and gcov names, and the linker can copy
 * GCC's slot. Later calls read these paths to query the sysroot, write build variables, build
 * commands and, for Cygwin shells, wrap them in bash. ToolchainFlags holds the sysroot and
 * compiler flags taken from the toolchain binding, and ToolchainContext pairs the root directory
 * with that binding.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;

public class ToolchainInfo : Toolchain2
{
    public const string NinjaKeyName = "ToolchainNinja";
    /// <summary>
    /// Replaced by the root directory in environment entries and tool paths; GenerateEnvironment
    /// uses NormalizedRoot for this, while RestoreFrom uses ToolchainDirectory.
    /// </summary>
    public const string ToolchainDirMacro = "$(ToolchainDir)";
    /// <summary>
    /// Decides how tool names, the root and commands are formed; chosen once in the constructor.
    /// </summary>
    public readonly PathMode2 Host;
    public readonly string? ToolchainDirectory;
    /// <summary>
    /// Set only for a Native host: forward slashes, and a short path where the root contains
    /// spaces; null otherwise.
    /// </summary>
    public readonly string? NormalizedRoot;
    /// <summary>
    /// One slot per KnownToolchainTool, indexed by the enum's integer value; null means the
    /// toolchain does not define that tool.
    /// </summary>
    private string?[] _ToolPaths;
    private readonly ModifiedEnvirionment? _Environment;
    private readonly CygwinShellMode _CygwinShellMode;
    public readonly ToolchainFlags SysrootConfig;
    public readonly ToolchainSubtype Subtype;
    public readonly ArgumentEscapingMode ArgumentEscaping;
    public readonly SourceDirMapping SourceMapping;
    public readonly FullToolchainInfo? Identity;
    public readonly bool IsDefault;
    public readonly LoadedToolchain? ToolchainBinding;
    /// <summary>
    /// Appended by ToString; set only by RecomputeFromPrefix.
    /// </summary>
    private string? _VersionRequirementsExplanation;
    public string? DisplayName;
    public string[]? ExtraPaths;
    /// <summary>
    /// A CMake toolchain file that comes with the toolchain, given to CMake where the project
    /// names none of its own; null for none.
    /// </summary>
    public string? DefaultToolchainFile;
    /// <summary>
    /// NAME=value CMake variables that the toolchain needs; a configure run passes each one that
    /// the project does not set itself.
    /// </summary>
    public string[]? InternalToolchainCMakeVariables;
    /// <summary>
    /// Backs SkipToolchainRoot; the constructor's NoCustomEnvironment parameter is not stored here.
    /// </summary>
    private bool _NoCustomEnvironment;

    public ToolchainContext CreateContext()
    {
        return new ToolchainContext(ToolchainDirectory, ToolchainBinding);
    }

    public string? GnuTargetId => ToolchainBinding?.Toolchain?.GNUTargetID;

    public override string? ToString()
    {
        // With a null Identity the first operand is null, which concatenates as empty, so only the
        // explanation (or an empty string) remains.
        return this.Identity?.ToString() + this._VersionRequirementsExplanation;
    }

    /// <summary>
    /// Always starts with LANG=en_US.UTF-8. PATH gets the non-empty extra directories with the
    /// macro expanded, then %PATH% last, so those directories are searched first. Example:
    /// ["$(ToolchainDir)/bin", ""] with root "C:/tc" on a non-Unix toolchain gives
    /// "C:/tc/bin;%PATH%". When the root is null, string.Replace removes the macro.
    /// </summary>
    private static ModifiedEnvirionment? GenerateEnvironment(ToolchainDefinition toolchain, string? toolchainRoot, bool NoCustomEnvironment)
    {
        Func<string, string> expand = x => x.Replace(ToolchainDirMacro, toolchainRoot);
        string pathSeparator = toolchain.UnixSystem ? ":" : ";";
        var result = new ModifiedEnvirionment(new string[]
        {
            "LANG",
            "en_US.UTF-8"
        });
        var directories = toolchain.AdditionalPathDirectories;
        string[]? nonEmpty = directories != null ? directories.ArrayWhere(x => !string.IsNullOrEmpty(x)) : null;
        if (nonEmpty?.Length > 0)
            result.Records.Add(new ModifiedEnvirionment.Record("PATH", String.Join(pathSeparator, nonEmpty.Select(expand).AppendSlow("%PATH%").ToArray())));
        // A setup file is kept only for Unix-like toolchains.
        if (!string.IsNullOrEmpty(toolchain.EnvironmentSetupFile) && toolchain.UnixSystem)
            result.EnvironmentSetupFiles = new List<string>(new string[]{toolchain.EnvironmentSetupFile});
        foreach (var rec in toolchain.ExtraEnvironment.EnsureNotNull())
            result.Records.Add(ModifiedEnvirionment.Record.FromString(expand(rec)));
        // Blanks only the first IDF_TOOLS_PATH record, if one came from the extra environment.
        if (NoCustomEnvironment)
        {
            ModifiedEnvirionment.Record? Record;
            if (result == null)
            {
                Record = null;
            }
            else
            {
                var records = result.Records;
                Record = records?.FirstOrDefault(x => x.VariableName == "IDF_TOOLS_PATH");
            }

            var record = Record;
            if (record != null)
                record.Value = "";
        }
        return result;
    }

    public ToolchainInfo(ToolchainDefinition toolchain, string? root, BuildEnvironment? settings, LoadedToolchain? loadedToolchain, FullToolchainInfo? identity, EvaluationContext2 context, bool NoCustomEnvironment = false)
    {
        this.ToolchainDirectory = root;
        this.Identity = identity;
        this.ToolchainBinding = loadedToolchain;
        this.Subtype = this.ToolchainBinding?.Toolchain?.Subtype ?? default(ToolchainSubtype);
        this.IsDefault = toolchain.IsDefaultToolchain();

        // Tested in order, so the first match wins. A default transport on a non-primary platform
        // is always Native, and a WSL transport beats a Cygwin or Unix toolchain.
        if (context.Transport == default(TransportType) && !Platform2.IsPrimaryPlatform)
            this.Host = PathMode2.Native;
        else if (context.Transport == TransportType.LinuxSubsystem)
            this.Host = PathMode2.LinuxSubsystem;
        else if (toolchain.IsCygwin)
            this.Host = PathMode2.Cygwin;
        else if (toolchain.UnixSystem)
            this.Host = PathMode2.UnixLike;
        else
            this.Host = PathMode2.Native;

        // Must follow the Host choice, because only a Native host gets a normalized root, and
        // GenerateEnvironment reads it next.
        NormalizedRoot = ComputeVariantSuffix(root, this.Host);

        // Without settings, a fresh sink still lets tool paths expand $ variables.
        if (settings == null)
            settings = new BuildLogSink();

        // Sized to hold every KnownToolchainTool index used by this class.
        _ToolPaths = new string?[11];

        this._Environment = GenerateEnvironment(toolchain, NormalizedRoot, NoCustomEnvironment);
        _CygwinShellMode = toolchain.ShellMode;

        // These three are set first because GetDetectedPrefix reads them, and EffectiveLD can fall
        // back to the GCC slot.
        RestoreFrom(KnownToolchainTool.GCC, toolchain.GCC, settings);
        RestoreFrom(KnownToolchainTool.GXX, toolchain.GXX, settings);
        RestoreFrom(KnownToolchainTool.GDB, toolchain.GDB, settings);
        // With no path in the definition, make and ninja become bare names, which the shell looks
        // up.
        RestoreGNUToolFromOptionalOrFixedPath(KnownToolchainTool.Make, toolchain.Make, settings, "make");
        RestoreGNUToolFromOptionalOrFixedPath(KnownToolchainTool.Ninja, toolchain.Ninja, settings, "ninja");
        var bspToolchain = toolchain?.BSPToolchainObject?.Toolchain;
        // If the BSP toolchain names no LD executable, the linker slot copies GCC's path.
        RestoreToolFromToolchainDefinition(KnownToolchainTool.EffectiveLD, settings, bspToolchain?.BinaryDirectory, bspToolchain?.LDExecutable, KnownToolchainTool.GCC);
        // GCOV has no field in the definition, so it comes only from this prefix; with an invalid
        // prefix its slot stays null.
        var fallbackToolchain = this.GetDetectedPrefix();
        SetToolWithFallback(KnownToolchainTool.Objcopy, toolchain!.OBJCOPY, "objcopy", settings, fallbackToolchain);
        SetToolWithFallback(KnownToolchainTool.AR, toolchain.AR, "ar", settings, fallbackToolchain);
        SetToolWithFallback(KnownToolchainTool.GCOV, null, "gcov", settings, fallbackToolchain);
        // An explicit CMake path wins; otherwise a non-Native host gets a bare "cmake", and a
        // Native host leaves the slot null.
        if (toolchain.CMake.IsNonTrivial())
            RestoreFrom(KnownToolchainTool.CMake, toolchain.CMake, settings);
        else if (this.Host != PathMode2.Native)
            RestoreFrom(KnownToolchainTool.CMake, "cmake", settings);
        SysrootConfig = new ToolchainFlags(ToolchainBinding, ToolchainDirectory);
        ArgumentEscaping = toolchain.ArgumentEscapingMode;
        this.SourceMapping = toolchain.SourceDirMapping;
    }

    public DetectedToolchainPrefix GetDetectedPrefix()
    {
        return DetectPrefix(this._ToolPaths[(int) KnownToolchainTool.GCC], this._ToolPaths[(int) KnownToolchainTool.GXX], this._ToolPaths[(int) KnownToolchainTool.GDB]);
    }

    /// <summary>
    /// Returns null for any non-Native mode. Example: "C:\tc\arm" becomes "C:/tc/arm"; a root with
    /// spaces is first turned into its short form.
    /// </summary>
    private static string? ComputeVariantSuffix(string? root, PathMode2 mode)
    {
        if (mode != PathMode2.Native)
            return null;
        string? result = root;
        if (result == null)
            return null;
        if (result.Contains(" "))
            result = NativePath.GetShortPath(result);
        return result.Replace('\\', '/');
    }

    /// <summary>
    /// Uses an empty sink, so project variables are not expanded. Each tool is overwritten only
    /// when the prefix is valid, and Make, Ninja and CMake are left alone.
    /// </summary>
    private void RecalculatePaths(DetectedToolchainPrefix prefix)
    {
        var settings = new BuildLogSink();
        SetToolWithFallback(KnownToolchainTool.GCC, null, "gcc", settings, prefix);
        SetToolWithFallback(KnownToolchainTool.GXX, null, "g++", settings, prefix);
        SetToolWithFallback(KnownToolchainTool.GDB, null, "gdb", settings, prefix);
        SetToolWithFallback(KnownToolchainTool.GCOV, null, "gcov", settings, prefix);
        SetToolWithFallback(KnownToolchainTool.Objcopy, null, "objcopy", settings, prefix);
        SetToolWithFallback(KnownToolchainTool.AR, null, "ar", settings, prefix);
        // The linker now follows the recomputed GCC path instead of the BSP's LD; if GCC is still
        // null, the LD slot is unchanged.
        RestoreFrom(KnownToolchainTool.EffectiveLD, _ToolPaths[(int) KnownToolchainTool.GCC], settings);
    }

    /// <summary>
    /// An explicit path wins; otherwise the prefix forms the name; with neither, the slot keeps its
    /// current value.
    /// </summary>
    public void SetToolWithFallback(KnownToolchainTool tool, string? optionalOrFixedPath, string toolBaseName, BuildEnvironment settings, DetectedToolchainPrefix fallback)
    {
        if (optionalOrFixedPath != null)
            this.RestoreFrom(tool, optionalOrFixedPath, settings);
        else if (fallback.IsValid)
            this.RestoreFrom(tool, fallback.FormatToolName(toolBaseName), settings);
    }

    /// <summary>
    /// Example: binDir "bin", executable "ld.exe" and ToolchainDirectory "C:\tc" give
    /// "C:\tc\bin\ld.exe"; a rooted result of the expansion stays as is under Path.Combine. A
    /// non-null executable name needs a non-null ToolchainDirectory, because Path.Combine throws on
    /// null.
    /// </summary>
    private void RestoreToolFromToolchainDefinition(KnownToolchainTool tool, BuildEnvironment settings, string? binDir, string? defaultNameOfExecutable, KnownToolchainTool fallback)
    {
        if (defaultNameOfExecutable == null)
        {
            _ToolPaths[(int) tool] = _ToolPaths[(int) fallback];
            return;
        }

        string fullBinDir = defaultNameOfExecutable;

        if (binDir.IsNonTrivial())
            fullBinDir = Path.Combine(binDir, fullBinDir);
        fullBinDir = settings.ExpandVariables(fullBinDir);
        _ToolPaths[(int) tool] = Path.Combine(ToolchainDirectory, fullBinDir);
    }

    /// <summary>
    /// A null path leaves the slot untouched. The macro is replaced before other $ variables are
    /// expanded, so the sink never sees it.
    /// </summary>
    private void RestoreFrom(KnownToolchainTool id, string? fixedPath, BuildEnvironment settings)
    {
        if (fixedPath == null)
            return;
        fixedPath = fixedPath.Replace(ToolchainDirMacro, ToolchainDirectory ?? "");
        if (fixedPath.Contains("$"))
            fixedPath = settings.ExpandVariables(fixedPath);

        // For a Cygwin shell, the name is made relative to "<dir>\bin", without ".exe" and with
        // forward slashes, to suit the bash wrapping in PrepareCommand. Example:
        // "C:\cyg\bin\gcc.exe" with directory "C:\cyg" becomes "gcc".
        if (Host == PathMode2.Cygwin && _CygwinShellMode != default(CygwinShellMode))
        {
            string pathPrefix = ToolchainDirectory + @"\bin";
            if (fixedPath.StartsWith(pathPrefix, StringComparison.InvariantCultureIgnoreCase))
                fixedPath = fixedPath.Substring(pathPrefix.Length).TrimStart('\\', '/');
            if (fixedPath.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                fixedPath = fixedPath.Substring(0, fixedPath.Length - 4);
            fixedPath = fixedPath.Replace('\\', '/');
        }

        _ToolPaths[(int) id] = fixedPath;
    }

    /// <summary>
    /// A Native host appends the platform's executable extension to the default name; other hosts
    /// use the bare name.
    /// </summary>
    private void RestoreGNUToolFromOptionalOrFixedPath(KnownToolchainTool tool, string? optionalOrFixedPath, BuildEnvironment settings, string toolName)
    {
        if (optionalOrFixedPath != null)
            RestoreFrom(tool, optionalOrFixedPath, settings);
        else if (Host == PathMode2.Native)
            _ToolPaths[(int) tool] = toolName + Platform2.ExecutableExtension;
        else
            _ToolPaths[(int) tool] = toolName;
    }

    /// <summary>
    /// Null or empty paths count as missing. Without a detector the local file system is checked;
    /// otherwise the check goes to the detector.
    /// </summary>
    public bool ToolExists(KnownToolchainTool id, CommandRunner2? fileDetector)
    {
        string? path = _ToolPaths[(int) id];
        if (string.IsNullOrEmpty(path))
            return false;
        if (fileDetector == null)
            return File.Exists(path);
        return fileDetector.FileExists(path);
    }

    /// <summary>
    /// Stored as given, with no macro expansion and no Cygwin trimming.
    /// </summary>
    public void SetToolOverride(KnownToolchainTool id, string path)
    {
        _ToolPaths[(int) id] = path;
    }

    public string? GetGdbPath()
    {
        // On a Native host that is not the primary platform, a missing configured GDB is replaced
        // by gdb-multiarch when the shell can find one.
        if (this.Host == PathMode2.Native && !Platform2.IsPrimaryPlatform && !this.ToolExists(KnownToolchainTool.GDB, null))
        {
            string? multiarch = AppHost.ShellEnvironment.FindExecutable("gdb-multiarch", false);
            if (multiarch != null)
                return multiarch;
        }

        return GetToolPath(KnownToolchainTool.GDB, false);
    }

    /// <summary>
    /// Throws only for null; an empty path is returned as is.
    /// </summary>
    public string? GetToolPath(KnownToolchainTool id, bool throwOnError = true)
    {
        var rs = _ToolPaths[(int) id];
        if (rs == null && throwOnError)
            throw new Exception($"The toolchain does not define {id}");
        return rs;
    }

    /// <summary>
    /// A Native host with no configured sysroot asks gcc, and the relative form is then made
    /// relative to ToolchainDirectory. Otherwise the configured path must exist: it is returned as
    /// stored when relative, and joined to ToolchainDirectory when not.
    /// </summary>
    public string GetSysroot(bool relative = false)
    {
        if (string.IsNullOrEmpty(SysrootConfig.SysrootPath) && Host == PathMode2.Native)
        {
            string rs = DetectSysRootDirectory() ?? throw new Exception("Failed to query sysroot from gcc");
            return relative ? NativePath.GetRelativePath2(ToolchainDirectory, rs, false) : rs;
        }

        string dir = SysrootConfig.SysrootPath ?? throw new Exception("The toolchain does not specify sysroot directory");
        return relative ? dir : Path.Combine(ToolchainDirectory, dir);
    }

    private string DetectSysRootDirectory()
    {
        string gcc = GetToolPath(KnownToolchainTool.GCC)!;
        if (!File.Exists(gcc))
            throw new Exception($"GCC executable ({gcc}) does not exist");
        // Runs in gcc's directory with the base toolchain environment, not the full one, and reads
        // the output as lines.
        var r = new RunOptions(gcc, "-print-sysroot", Path.GetDirectoryName(gcc), _Environment, null, null, RunOptions.OutputFraming.Lines, null, null);
        var outputs = r.RunAndReturnResultOnSuccess(true, true);
        if (outputs == null || outputs.Count < 1)
            throw new Exception("Cannot detect toolchain sysroot");
        // Only the first line is used. Relative output is resolved against gcc's directory:
        // "C:\tc\bin\gcc.exe" printing "../arm/sysroot" gives "C:\tc\arm\sysroot". An empty line
        // yields gcc's own directory.
        string rs = Path.Combine(Path.GetDirectoryName(gcc), outputs[0]);
        if (!Directory.Exists(rs))
            throw new Exception($"Sysroot directory does not exist: {rs}");
        return Path.GetFullPath(rs);
    }

    /// <summary>
    /// Takes the text before the last '-' and drops the directory. Example:
    /// "C:\tc\bin\arm-none-eabi-gcc.exe" gives "arm-none-eabi"; with no '-' the result is null.
    /// </summary>
    public string? GetGccBaseName()
    {
        var gcc = _ToolPaths[(int) KnownToolchainTool.GCC];
        if (gcc == null)
            return null;
        int prefixIndex = gcc.LastIndexOf('-');
        if (prefixIndex != -1)
        {
            var rs = gcc.Substring(0, prefixIndex);
            prefixIndex = rs.LastIndexOfAny(new[]
            {
                '\\',
                '/'
            });
            if (prefixIndex != -1)
                rs = rs.Substring(prefixIndex + 1);
            return rs;
        }

        return null;
    }

    /// <summary>
    /// When true, GetFullEnvironment leaves out TOOLCHAIN_ROOT.
    /// </summary>
    public bool SkipToolchainRoot
    {
        get => _NoCustomEnvironment;
        set => _NoCustomEnvironment = value;
    }

    string? Toolchain2.ToolchainID => ToolchainBinding?.Toolchain?.ToolchainID;

    /// <summary>
    /// The toolchain's compilers are reached through what it brings into the build environment
    /// (the Pico SDK toolchain), not named by a toolchain file of ours under its directory.
    /// </summary>
    public bool UseCompilerWrapper => Identity is VisualGDB.Backend.NewToolchainEngine.Hardcoded.Environment.IEnvironmentModifierToolchain;

    /// <summary>
    /// The SDK whose tools come with the toolchain: the ESP-IDF tools of a toolchain of the
    /// Espressif tools; null for other toolchains.
    /// </summary>
    public object? Sdk => Identity is EspressifToolchain ? AppHost.FrameworkCatalog?.SdkManager : null;

    public ModifiedEnvirionment? GetEnvironment() => _Environment;

    /// <summary>
    /// Starts from a clone of the base environment, or an empty one, so the base is left
    /// unmodified. TOOLCHAIN_ROOT is added only for a Native host with a known root; BSP records
    /// are added for Native and WSL hosts.
    /// </summary>
    public ModifiedEnvirionment GetFullEnvironment()
    {
        var newEnvirionment = _Environment?.Clone() ?? new ModifiedEnvirionment();
        if (Host == PathMode2.Native && !SkipToolchainRoot && NormalizedRoot != null)
            newEnvirionment.Records.Add(new ModifiedEnvirionment.Record("TOOLCHAIN_ROOT", NormalizedRoot));
        if (Host == PathMode2.Native || Host == PathMode2.LinuxSubsystem)
            BspManager.AppendEnvironmentRecords(ref newEnvirionment, Host == PathMode2.LinuxSubsystem);
        return newEnvirionment;
    }

    public void PrepareCommand(CommandLineAction commandLine, CygwinShellMode? shellModeOverride = null)
    {
        CygwinShellMode shellMode = shellModeOverride ?? _CygwinShellMode;
        // Rewrites the command only for a Cygwin host whose shell mode is not the default.
        if (shellMode != default(CygwinShellMode) && Host == PathMode2.Cygwin)
        {
            string cdCommand = "";
            // Only interactive bash gets a cd prefix, and the working directory is cleared because
            // bash changes into it itself. A path not starting with "/" is first converted to
            // cygdrive or MinGW form.
            if (shellMode == CygwinShellMode.InteractiveBash && !string.IsNullOrEmpty(commandLine.WorkingDirectory))
            {
                string wd = commandLine.WorkingDirectory;
                if (!wd.StartsWith("/"))
                    wd = SourceDirMapping.ConvertWindowsLikePathToCygdriveOrMinGWForm(commandLine.WorkingDirectory, true);
                cdCommand = "cd " + wd + " && ";
                commandLine.WorkingDirectory = null;
            }

            // Backslashes and quotes in the arguments are escaped, but the command itself is not.
            // Example: make with arguments -C "a b" becomes -c "make -C \"a b\"".
            commandLine.Arguments = "-c \"" + cdCommand + commandLine.Command + " " + commandLine.Arguments.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (shellMode == CygwinShellMode.InteractiveBash)
                commandLine.Arguments = "--login " + commandLine.Arguments;
            // Runs the toolchain's own bash; with InteractiveBash, --login comes before -c.
            commandLine.Command = ToolchainDirectory + @"\bin\bash.exe";
        }

        // The toolchain environment is merged with any environment the command already carries,
        // for every host.
        var newEnvironment = GetFullEnvironment();
        if (newEnvironment != null)
            commandLine.Environment = ModifiedEnvirionment.Merge(newEnvironment, commandLine.Environment, true);
    }

    /// <summary>
    /// Tried in order: clang, clang++, gcc, g++, gdb, and the first match wins; otherwise the
    /// default value is returned. Example: "C:\tc\bin\arm-none-eabi-gcc.exe" gives prefix
    /// "C:\tc\bin\arm-none-eabi-" and extension ".exe".
    /// </summary>
    public static DetectedToolchainPrefix DetectPrefix(string? gcc, string? gxx, string? gdb)
    {
        if (TryStringToPrefix(gcc, "clang", out var rs))
            return rs;
        if (TryStringToPrefix(gxx, "clang++", out rs))
            return rs;
        if (TryStringToPrefix(gcc, "gcc", out rs))
            return rs;
        if (TryStringToPrefix(gxx, "g++", out rs))
            return rs;
        if (TryStringToPrefix(gdb, "gdb", out rs))
            return rs;
        return default;
    }

    /// <summary>
    /// Both suffix checks ignore case. ".exe" is stripped and recorded before the base name is
    /// matched, and on a false return the caller ignores the prefix.
    /// </summary>
    private static bool TryStringToPrefix(string? tool, string baseName, out DetectedToolchainPrefix prefix)
    {
        prefix = default;
        if (tool?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true)
        {
            prefix.Extension = ".exe";
            tool = tool.Substring(0, tool.Length - 4);
        }

        if (tool?.EndsWith(baseName, StringComparison.OrdinalIgnoreCase) == true)
        {
            prefix.Prefix = tool.Substring(0, tool.Length - baseName.Length);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Make is required, because GetToolPath throws if it is undefined; ninja is written only when
    /// defined.
    /// </summary>
    internal void WriteToolchainProperties(BuildEnvironment settings, ToolchainKey k)
    {
        settings.SetVariableValue("ToolchainDir", this.ToolchainDirectory);
        settings.SetVariableValue("ToolchainID", k.ID);
        settings.SetVariableValue("ToolchainVersion", k.Version ?? "");
        settings.SetVariableValue("ToolchainMake", GetToolPath(KnownToolchainTool.Make));
        string? ninja = GetToolPath(KnownToolchainTool.Ninja, false);
        if (ninja != null)
            settings.SetVariableValue(NinjaKeyName, ninja);

        string? cmake = null;
        // CMake is published only for non-Native hosts; otherwise a stale value is removed when
        // the settings are a BuildLogSink.
        if (Host != PathMode2.Native)
            cmake = GetToolPath(KnownToolchainTool.CMake, false);
        if (cmake != null)
            settings.SetVariableValue("ToolchainCMake", cmake);
        else if (settings is BuildLogSink sd)
            sd.UnsetVariableValue("ToolchainCMake");

        settings.SetVariableValue("ToolchainMakeArgs", "");
    }

    /// <summary>
    /// After this, ToString shows the prefix the paths came from.
    /// </summary>
    public void RecomputeFromPrefix(DetectedToolchainPrefix prefix)
    {
        this.RecalculatePaths(prefix);
        this._VersionRequirementsExplanation = " [recomputed from " + prefix.Prefix + "]";
    }

    /// <summary>
    /// Builds with no root, settings, binding or identity; the transport comes from the remote host
    /// if one is given.
    /// </summary>
    public static ToolchainInfo Create(ToolchainDefinition toolchain, RemoteHostSettings? remoteHost = null)
    {
        return new ToolchainInfo(toolchain, null, null, null, null, new EvaluationContext2(remoteHost != null ? remoteHost.Transport : default(TransportType)), false);
    }

    /// <summary>
    /// Splits at the first space only: "make -j4 all" gives Command "make" and Arguments "-j4 all".
    /// With no space, the whole text is the command.
    /// </summary>
    internal CommandLineAction CreateCommand(string? cmdLine, string? workDir, bool useCustomEnvironment = true)
    {
        cmdLine ??= "";
        var rs = new CommandLineAction
        {
            WorkingDirectory = workDir,
            Environment = useCustomEnvironment ? GetFullEnvironment() : null
        };
        int idx = cmdLine.IndexOf(' ');

        if (idx == -1)
            rs.Command = cmdLine;
        else
        {
            rs.Command = cmdLine.Substring(0, idx);
            rs.Arguments = cmdLine.Substring(idx + 1);
        }

        return rs;
    }
}

public struct ToolchainFlags
{
    public readonly string? SysrootPath;
    public readonly bool RequiresSysroot;
    public readonly ToolFlags? CompilationFlags;

    public string? CommonFlags => CompilationFlags?.COMMONFLAGS;

    /// <summary>
    /// The toolchain has a sysroot of its own: a copy of the target's files that lies with the
    /// toolchain on the machine that builds the program (and runs GDB there).
    /// </summary>
    public bool IsOnBuildMachine => SysrootPath != null;

    public ToolchainFlags(LoadedToolchain? toolchain, string? toolchainDirectory)
    {
        // An empty path becomes null, so IsOnBuildMachine and the sysroot arguments treat it as
        // absent.
        SysrootPath = toolchain?.Toolchain?.RelativeSysrootPath?.NullIfEmpty();
        RequiresSysroot = toolchain?.Toolchain?.RequiresExplicitSysrootSpecification ?? false;
        CompilationFlags = ExpandToolchainDirectory(toolchain?.Toolchain?.CompilationFlags, toolchainDirectory);
    }

    /// <summary>
    /// The sysroot is added only when requested, known and required. Example: base "/opt/tc" and
    /// path "arm\sysroot" give --sysroot="/opt/tc/arm/sysroot". Null means there are no arguments.
    /// </summary>
    public string? GetCompilerArguments(CompilerFlagKinds kinds, string sysrootBase)
    {
        string result = "";
        if ((kinds & CompilerFlagKinds.Sysroot) != 0 && SysrootPath != null && RequiresSysroot)
            result = result + " --sysroot=\"" + sysrootBase + "/" + SysrootPath.Replace('\\', '/') + "\"";
        if ((kinds & CompilerFlagKinds.CommonFlags) != 0 && !string.IsNullOrEmpty(CommonFlags))
            result = result + " " + CommonFlags;
        result = result.Trim();
        if (result == "")
            return null;
        return result;
    }

    /// <summary>
    /// Same as GetCompilerArguments with both kinds, but the sysroot is left as ${CMAKE_SYSROOT}
    /// for CMake to expand.
    /// </summary>
    public string? GetCMakeArguments()
    {
        string result = "";
        if (SysrootPath != null && RequiresSysroot)
            result += " --sysroot=\"${CMAKE_SYSROOT}\"";
        if (!string.IsNullOrEmpty(CommonFlags))
            result = result + " " + CommonFlags;
        result = result.Trim();
        if (result == "")
            return null;
        return result;
    }

    /// <summary>
    /// Expands the macro only in include directories, library directories and linker inputs; other
    /// fields are left as Merge(null) returns them. Null flags or a null directory return the input
    /// unchanged.
    /// </summary>
    private static ToolFlags? ExpandToolchainDirectory(ToolFlags? flags, string? toolchainDirectory)
    {
        if (flags == null || toolchainDirectory == null)
            return flags;

        ToolFlags result = flags.Merge(null);
        result.IncludeDirectories = result.IncludeDirectories?.ArraySelect(x => x.Replace("$(ToolchainDir)", toolchainDirectory));
        result.AdditionalLibraryDirectories = result.AdditionalLibraryDirectories?.ArraySelect(x => x.Replace("$(ToolchainDir)", toolchainDirectory));
        result.AdditionalLinkerInputs = result.AdditionalLinkerInputs?.ArraySelect(x => x.Replace("$(ToolchainDir)", toolchainDirectory));
        return result;
    }
}

/// <summary>
/// The pair returned by ToolchainInfo.CreateContext.
/// </summary>
public struct ToolchainContext
{
    public readonly string? RootDirectory;
    public readonly LoadedToolchain? Binding;

    public ToolchainContext(string? rootDirectory, LoadedToolchain? binding)
    {
        this.RootDirectory = rootDirectory;
        this.Binding = binding;
    }
}
