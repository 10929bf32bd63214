/*
 * Sets up GDB sessions for Python programs, either running the interpreter locally under GDB (with
 * an optional core dump) or, when target profiling is enabled, launching it remotely under
 * gdbserver. The constructor runs first and prepares shared state: an optional wrapper script plus
 * breakpoint-module options, a sysroot copy of the remote Python executable and its debug symbols,
 * and uploads of the options file and scripts. CreateGdbServerCommand and CreateDebuggerCommand
 * then build the two command lines from that state. StartDebugSession and ApplyPostConnectSetup
 * load the symbol file and pick a start mode. PythonScriptPathMapper translates .py paths between
 * the local script folder and $(DeployDir).
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;
using System.Windows.Forms;

internal partial class PythonDebugSession : DebugSessionBase
{
    /// <summary>
    /// Launch settings that every later method reads to build command lines.
    /// </summary>
    private GDBLaunchParametersPython m_Parameters;
    /// <summary>
    /// Stays a default struct with null fields when no wrapper was created, so ToQuotedArguments
    /// then yields "" and no wrapper arguments are added.
    /// </summary>
    private LaunchInfo m_Wrapper;
    /// <summary>
    /// Sysroot-side copy of the target's Python executable. It is set only in profiling mode and is
    /// passed to the local GDB instead of the bare executable name.
    /// </summary>
    private string m_FullPythonPath;
    /// <summary>
    /// Local path of the downloaded Python debug symbol file. It stays null when the executable's
    /// identity has no revision or commands cannot be executed.
    /// </summary>
    private string m_PythonSymbols;

    public PythonDebugSession(GDBLaunchParametersPython parameters, LaunchContext context, bool isNewInstance)
        : base(context)
    {
        m_Parameters = parameters;
        // The wrapper is needed only for a fresh launch with step and breakpoint support; attached
        // or reused instances skip it.
        if (isNewInstance && m_Parameters.StepAndBreakpointSupport)
            m_Wrapper = CreateWrapper(context);

        if (context.EnableTargetProfiling)
        {
            // Paths supplied directly in the parameters take precedence over detection, and no
            // files are downloaded in that case.
            if (m_Parameters.PythonExeOnGDBMachine != null && m_Parameters.PythonSymbolsOnGDBMachine != null)
            {
                m_FullPythonPath = m_Parameters.PythonExeOnGDBMachine;
                m_PythonSymbols = m_Parameters.PythonSymbolsOnGDBMachine;
            }
            else if (isNewInstance)
            {
                if (string.IsNullOrEmpty(m_Parameters.PythonExecutable))
                    throw new Exception("Python executable not specified in settings");
                var path = m_Parameters.PythonExecutable;
                // A name without a leading slash, such as "python3", is resolved on the target
                // with "which", and its output replaces the path.
                if (path[0] != '/')
                {
                    var whichResult = context.TargetConnection.ExecuteBashScript("which", path, null, null, -1, default(CommandFlags), null);
                    path = whichResult.Output;
                }
                if (string.IsNullOrEmpty(path) || path[0] != '/')
                    throw new Exception("Cannot detect full path of the Python executable");
                DebugLog.SafeWriteLine("Full path of Python executable: " + path);
                var toolchain = context.ProjectBuildToolchain;
                if (toolchain == null || toolchain.InstallationDirectory == null)
                    throw new Exception("Cannot detect the build toolchain. Python debugging will not be possible.");
                var sysroot = toolchain.GetPotentialSysroot(false);
                RemoteFileSystem connection = context.RemoteToolchain;
                if (string.IsNullOrEmpty(sysroot) || !connection.DirectoryExists(sysroot))
                    throw new Exception("Invalid sysroot directory: " + sysroot);
                DebugLog.SafeWriteLine("Toolchain sysroot: " + sysroot);
                // Plain concatenation, so a sysroot of "C:/sr" and a path of "/usr/bin/python3"
                // give "C:/sr/usr/bin/python3".
                var fullPath = sysroot + path;
                if (!connection.FileExists(fullPath))
                {
                    // The parent directory is created before the download so the destination
                    // folder exists.
                    connection.CreateDirectory(PathConverter.LinuxOrWindowsPathToDirectory(fullPath), null);
                    if (connection.SupportsExecutingCommands)
                    {
                        string sError;
                        if (!context.TargetConnection.DownloadFile(path, fullPath, out sError, null))
                            throw new Exception("Cannot download " + path + " to " + fullPath + ": " + sError);
                    }
                    else
                        throw new Exception(fullPath + " not found. Please download it from the target manually.");
                }
                m_FullPythonPath = fullPath;

                if (connection.SupportsExecutingCommands)
                {
                    string sFileName;
                    // Reads the identity from the local sysroot copy. A null Revision means no
                    // symbol lookup is attempted.
                    var id = FileSectionReader.ParseFileIdentity(fullPath, out sFileName);

                    if (id.Revision != null)
                    {
                        var symFilePath = SymbolFileLocator.GetSymbolPath(context.TargetConnection, path, id, sFileName);
                        var localPath = sysroot + symFilePath;

                        // The user is prompted only when neither the sysroot copy nor the target
                        // file exists. The target is then checked again, so symbols installed in
                        // the meantime are still picked up.
                        if (!connection.FileExists(localPath) && !context.TargetConnection.FileExists(symFilePath))
                        {
                            if (UserPrompt.WarningYesNo("Your system appears to be missing the Python symbols. Do you want to show instructions on installing them?"))
                                System.Diagnostics.Process.Start("https://help.example/support/pythonsymbols");
                            if (!context.TargetConnection.FileExists(symFilePath))
                                throw new Exception("Python symbols for " + id.Revision + " not found. Please try installing the python-dbg package manually.");
                        }
                        
                        // The symbol file is downloaded from the target only when no sysroot copy
                        // exists yet.
                        if (!connection.FileExists(localPath))
                        {
                            connection.CreateDirectory(PathConverter.LinuxOrWindowsPathToDirectory(localPath), null);
                            string sError;
                            if (!context.TargetConnection.DownloadFile(symFilePath, localPath, out sError, null))
                                throw new Exception("Cannot download " + symFilePath + " to " + localPath + ": " + sError);
                        }
                        DebugLog.SafeWriteLine("Full path of Python symbol file: " + localPath);
                        m_PythonSymbols = localPath;
                    }
                }                    
            }
        }

        if (context.EnableTargetProfiling && isNewInstance)
        {
            // Options is non-null only when CreateWrapper ran, and the options file is then copied
            // into $(TargetDir) on the deployment host.
            if (m_Wrapper.Options != null)
            {
                var transfer = new FileTransferAction()
                {
                    SourceHost = context.Host,
                    DestinationHost = context.DeploymentHost,
                    SourceFilePath = m_Wrapper.Options,
                    DestinationFilePath = "$(TargetDir)/" + PathConverter.GetFileName(m_Wrapper.Options)
                };

                new FileTransferRunner(context, default(RemoteTarget?), false, false, false, null).EnqueueFileTransfer(transfer);
            }

            if (!string.IsNullOrEmpty(m_Parameters.DeployedScriptDirectory))
            {
                DebugLog.SafeWriteLine("Uploading Python scripts from " + m_Parameters.DeployedScriptDirectory + "...");
                // Only top-level *.py files of the expanded script directory are uploaded, each
                // keeping its file name under $(DeployDir).
                context.TargetConnection.UploadFiles(context.TokenExpander.ExpandStringSafe("$(DeployDir)"),
                                                     ListTransforms.ConvertAll<string, ScriptFile>(Directory.GetFiles(context.TokenExpander.ExpandStringSafe(m_Parameters.DeployedScriptDirectory), "*.py"), (s) => new ScriptFile(Path.GetFileName(s), s)),
                                                     null, null, null, null);
            }
        }
    }

    /// <summary>
    /// Pairs the wrapper script path with the options file path, which are passed to Python before
    /// the debugged script.
    /// </summary>
    private struct LaunchInfo
    {
        public string Options;
        public string SourceFile;

        public override string ToString()
        {
            return SourceFile + " ; " + Options;
        }

        public string ToQuotedArguments()
        {
            // If either part is missing, no wrapper arguments are emitted at all, not just a
            // partial pair.
            if (SourceFile == null || Options == null)
                return "";
            // The trailing space lets callers append the script path directly after the result.
            return string.Format("\"{0}\" \"{1}\" ", SourceFile, Options);
        }
    }

    /// <summary>
    /// Maps .py files between the local script directory and $(DeployDir); any other path falls
    /// through to the base mapper.
    /// </summary>
    public class PythonScriptPathMapper : PathMapperBase
    {
        private string m_ScriptDirOnDeployMachine;
        public PythonScriptPathMapper(string deployDir)
            : base(null)
        {
            m_ScriptDirOnDeployMachine = deployDir;
        }

        public override string GetHostPath(string remoteSourcePath, RemoteFileSystem remoteSource, MacroResolver localTokenExpander, PathMapperBase.PathMappingMode eOptions = PathMapperBase.PathMappingMode.AutoDetectPath)
        {
            if (remoteSourcePath != null && remoteSourcePath.EndsWith(".py"))
            {
                // Trailing separators are trimmed so the prefix test below adds exactly one "/".
                var minusDir = localTokenExpander.ExpandStringSafe("$(DeployDir)").TrimEnd('/', '\\');
                if (remoteSourcePath.StartsWith(minusDir + "/"))
                {
                    // With $(DeployDir) "/home/u/app", "/home/u/app/lib/x.py" becomes the script
                    // directory plus "\lib\x.py", with every slash turned into a backslash.
                    return (localTokenExpander.ExpandStringSafe(m_ScriptDirOnDeployMachine) + "/" + remoteSourcePath.Substring(minusDir.Length + 1)).Replace('/', '\\');
                }
            }

            return base.GetHostPath(remoteSourcePath, remoteSource, localTokenExpander, eOptions);
        }

        public override string GetDeployedPath(string localSourcePath, MacroResolver localTokenExpander)
        {
            if (localSourcePath != null 
                && localSourcePath.EndsWith(".py", StringComparison.CurrentCultureIgnoreCase))
            {
                var minusDir = localTokenExpander.ExpandStringSafe(m_ScriptDirOnDeployMachine).TrimEnd('/', '\\');
                // The comparison uses backslashes and ignores case, but Substring runs on the
                // original string; the replacement keeps the length, so the offset still matches.
                if(localSourcePath.Replace('/', '\\').StartsWith(minusDir + "\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    // With a script directory "C:\proj\s", "C:\proj\s\a\b.py" becomes the
                    // expansion of "$(DeployDir)/a/b.py".
                    return localTokenExpander.ExpandStringSafe("$(DeployDir)/" + localSourcePath.Substring(minusDir.Length + 1).Replace('\\', '/'));
                }
            }

            return base.GetDeployedPath(localSourcePath, localTokenExpander);
        }
    }

    private static LaunchInfo CreateWrapper(LaunchContext context)
    {
        // Produces the options for building the breakpoint module from PythonBreakpointModule.c as
        // a shared library with debug info and no optimization.
        string sOptions = BreakpointModuleBuilder.GetWrapperOptions(context, PythonSettings, "PythonBreakpointModule.c", "-shared -ggdb -O0", true);
        string wrapperPy = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PythonDebugWrapper.py");
        var connection = context.TargetConnection ?? context.RemoteToolchain;

        if (connection != null && !connection.SupportsExecutingCommands)
        {
            // If the connection cannot run commands, the wrapper is uploaded to the remote temp
            // directory, or an existing copy there is reused.
            var deployedWrapper = connection.RemoteTempDirectory + "/com_dravidor_" + Path.GetFileName(wrapperPy);
            if (!connection.FileExists(deployedWrapper) && !connection.UploadFile(deployedWrapper, wrapperPy, null))
                throw new Exception("Failed to upload " + wrapperPy + " to " + deployedWrapper);
            wrapperPy = deployedWrapper;
        }
        else if (wrapperPy.Contains(" "))
        {
            // A wrapper path containing spaces is replaced by a copy next to the configuration
            // file, overwriting any earlier copy.
            var localCopyPath = Path.Combine(Path.GetDirectoryName(context.ConfigurationFile2), Path.GetFileName(wrapperPy));
            File.Copy(wrapperPy, localCopyPath, true);
            wrapperPy = localCopyPath;
        }

        return new LaunchInfo() { Options = sOptions, SourceFile = wrapperPy };
    }

    public override CommandLineAction CreateGdbServerCommand(DebugSessionBase.LaunchRequest parameters)
    {
        // Attaching to an existing process by PID cannot be combined with this gdbserver launch.
        if (parameters.PythonPyCAttachPID != null)
            throw new Exception("Please switch debug start settings to 'New instance' in order to profile it.");
        if (!m_Context.EnableTargetProfiling)
            return null;
        var script = m_Context.TokenExpander.ExpandStringSafe(m_Parameters.DebuggedProgram);

        var deployDir = m_Context.TokenExpander.ExpandStringSafe(m_Parameters.DeployedScriptDirectory)?.TrimEnd('/', '\\');
        // A script inside the deployed script directory is rewritten relative to $(DeployDir),
        // matching where the constructor uploaded it.
        if (script != null && deployDir != null && script.Replace('/', '\\').StartsWith(deployDir + "\\", StringComparison.InvariantCultureIgnoreCase))
            script = "$(DeployDir)/" + script.Substring(deployDir.Length + 1);
        var cmd = new CommandLineAction();
        cmd.Command = !string.IsNullOrEmpty(m_Parameters.GDBServerOverride) ? m_Parameters.GDBServerOverride : "gdbserver";
        // Yields ":port python "wrapper" "options" "script" args", or ":port python "script" args"
        // when there is no wrapper.
        cmd.Arguments = string.Format(":{0} {1} {2}\"{3}\" {4}",
            m_Parameters.GDBServerPort, m_Parameters.PythonExecutable, m_Wrapper.ToQuotedArguments(), script,
            m_Parameters.ProgramArguments);
        cmd.WorkingDirectory = string.IsNullOrEmpty(m_Parameters.WorkingDirectory) ? "$(DeployDir)" : m_Parameters.WorkingDirectory;
        cmd.RemoteHost = parameters.RemotePath;
        // The program environment goes to gdbserver here, which is why CreateDebuggerCommand
        // merges it only when profiling is off.
        cmd.Environment = m_Parameters.ProgramEnvironment == null ? null : ModifiedEnvirionment.FromSingleString(m_Parameters.ProgramEnvironment);
        return cmd;
    }

    public override bool UsesPythonDebugging { get { return m_Context.EnableTargetProfiling; } }

    public override void StartDebugSession(LaunchContext context, SymbolLookup session, RemoteFileSystem transports, StartupContext output)
    {
        if (DebugLog.Settings.Debugging.Python.Other.CheckSymbolConsistency)
        {
            ulong mainAddress;
            // A missing or unreadable "main" symbol is taken as a sign that Python symbols are
            // missing; the user is warned but the session still starts.
            if (!session.TryGetSymbolValue("main", out mainAddress) || !session.Pointer(mainAddress).IsValid)
            {
                if (UserPrompt.WarningYesNo("Your system appears to be missing the Python symbols. Do you want to show instructions on installing them?"))
                    System.Diagnostics.Process.Start("https://help.example/support/pythonsymbols");
            }
        }

        // A core dump is only inspected and not started. Under profiling gdbserver has already
        // launched the process, so execution continues; otherwise GDB runs it.
        if (!string.IsNullOrEmpty(m_Parameters.CoreDumpFile))
            StartDebuggingViaRun(session, SessionStartMode.NoAutoStart, 0, false);
        else if (m_Context.EnableTargetProfiling)
        {
            StartDebuggingViaRun(session, SessionStartMode.UsingContinue, 0, false);
        }
        else
            StartDebuggingViaRun(session, SessionStartMode.UsingRun, 0, false);
    }

    public override CommonGDBServerSettings GetGdbServerSettings()
    {
        if (!m_Context.EnableTargetProfiling)
            return null;
        // The "Listening on port" regex marks gdbserver as started, and gdbserver is terminated
        // when the session exits.
        return new CommonGDBServerSettings()
        {
            TerminateGDBServerOnExit = true,
            SuccessfullyStartedRegex = "Listening on port"
        };
    }

    public override void ApplyPostConnectSetup(LaunchContext context, SymbolLookup session, ConnectionOptions mi, GDBStartup setup, StartupContext output)
    {
        if (m_Context.EnableTargetProfiling)
        {
            if (!string.IsNullOrEmpty(m_PythonSymbols))
            {
                // The symbol path is converted to forward slashes before it is given to GDB.
                string symFile = m_PythonSymbols.Replace('\\', '/');
                session.SendRemoteCommand("-file-symbol-file " + symFile, default(GdbCommandOptions));
            }

            AddAutoStartupCommands(session, context, m_Parameters.GDBServerPort, false);
        }
    }

    public override CommandLineAction CreateDebuggerCommand(LaunchContext context)
    {
        // A working directory is set only for a local run, defaulting to $(TargetDir); under
        // profiling it belongs to the gdbserver command instead.
        string sCustomDir = m_Context.EnableTargetProfiling ? null : string.IsNullOrEmpty(m_Parameters.WorkingDirectory) ? "$(TargetDir)" : m_Parameters.WorkingDirectory;
        var cmd = CreateDefaultRemoteCommandLine(context, m_Parameters, sCustomDir);
        // When the command line already selects MI2, "--interpreter mi" is left out of every
        // argument string below.
        bool mi2 = IsMI2(cmd);

        if (!m_Context.EnableTargetProfiling)
        {
            if (!string.IsNullOrEmpty(m_Parameters.CoreDumpFile))
            {
                // Core dump mode gives GDB the core file followed by the Python executable.
                cmd.Arguments = string.Format("{2} -c \"{0}\" \"{1}\"",
                    m_Parameters.CoreDumpFile, m_Parameters.PythonExecutable, mi2 ? "" : "--interpreter mi");
            }
            else
            {
                // Everything after "--args" becomes the program's command line: Python, then the
                // wrapper and options, then the script and its arguments.
                cmd.Arguments = string.Format("{4} \"{0}\" {1}{2} {3}",
                    m_Parameters.PythonExecutable, m_Wrapper.ToQuotedArguments(), m_Parameters.DebuggedProgram, m_Parameters.ProgramArguments, mi2 ? "--args" : "--interpreter mi --args");
            }
        }
        else
        {
            // Under profiling GDB loads only the executable, preferring the sysroot copy so it
            // matches the symbols; the process itself is started by gdbserver.
            cmd.Arguments = string.Format("{0}\"{1}\"",
                mi2 ? "" : "--interpreter mi ",
                m_FullPythonPath ?? m_Parameters.PythonExecutable);
        }
        if (!m_Context.EnableTargetProfiling && cmd != null && m_Parameters.ProgramEnvironment != null)
            cmd.Environment = ModifiedEnvirionment.Merge(cmd.Environment, ModifiedEnvirionment.FromSingleString(m_Parameters.ProgramEnvironment), true);
        return cmd;
    }
}
