/*
 * Prepares and drives a GDB session that debugs a Python program by debugging the Python
 * interpreter itself. The constructor runs first and does all setup. It optionally builds a
 * breakpoint helper module and a wrapper script. On Linux it also finds the interpreter and its
 * symbol file inside the toolchain sysroot, then uploads the helper module and the deployed
 * scripts. The later overrides rely on the state it leaves: profiling, launch and startup use the
 * resolved paths in m_symbols and breakpointModule. On Linux the program runs under gdbserver and
 * GDB attaches remotely; elsewhere GDB launches the interpreter directly.
 */
using BSPEngine;
using DiagnosticMessages;
using ZalmeZa.Commands;
using ZalmeZa.Expressions.Library;
using ZalmeZa.OnGUI;
using ZalmeZa.Properties;
using DravidorWpfGUI;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Wizard.Toolchains;
using VisualGDBExtensibility;
using VisualGDBExtensibility.Router;
using VisualGDBProjectHelpers;
using System.Linq;

internal partial class PythonDebugSession:CommonGDBLaunchProvider
{
	/// <summary>
	/// Settings supplied by the caller and read by every later override, so the overrides see the
	/// values as they are when each one runs.
	/// </summary>
	GDBLaunchParametersPython launchParameters;
	/// <summary>
	/// A struct, so when the helper is not built it keeps null paths. ToQuotedArguments then yields
	/// an empty string and the upload below is skipped.
	/// </summary>
	PythonModuleLoadInfo breakpointModule;

	public PythonDebugSession(GDBLaunchParametersPython dbg, ProjectObjects projectObjects,bool needSymbols):base(projectObjects)
	{
		launchParameters = dbg;
		// The helper module and wrapper script are built only when symbols are wanted and stepping
		// or breakpoints are enabled.
		if (needSymbols && launchParameters.StepAndBreakpointSupport)
			breakpointModule = m_br_bp(projectObjects);

		if (projectObjects.IsLinux)
		{
			// Paths already set for the GDB machine take priority and skip the whole sysroot
			// lookup below.
			if (launchParameters.PythonExeOnGDBMachine != null && launchParameters.PythonSymbolsOnGDBMachine != null)
			{
				m_symbols.pyExecutable = launchParameters.PythonExeOnGDBMachine;
				m_symbols.pySyms = launchParameters.PythonSymbolsOnGDBMachine;
			}
			else if (needSymbols)
			{
				if (string.IsNullOrEmpty(launchParameters.PythonExecutable))
					throw new Exception("Python executable not specified in settings");
				string exe = launchParameters.PythonExecutable;
				// A relative name such as "python3" is resolved on the host with which. The result
				// must be absolute, because it is appended to the sysroot below.
				if (exe[0] != '/')
					exe = projectObjects.HostMachine.RunCommand("which", exe);
				if (string.IsNullOrEmpty(exe) || exe[0] != '/')
					throw new Exception("Cannot detect full path of the Python executable");
				DiagnosticInformationProvider.LogInfo("Full path of Python executable: " + exe);
				ToolchainDefinition toolchain = projectObjects.DetectToolchain();
				if (toolchain?.Location == null)
					throw new Exception("Cannot detect the build toolchain. Python debugging will not be possible.");

				// The sysroot is looked up in order: the BSP toolchain's relative sysroot, then
				// Toolchain.xml in the toolchain folder (load errors are ignored), then the
				// extraction helper.
				string sysroot = null;
				if (!string.IsNullOrEmpty(toolchain?.BSPToolchainObject?.Toolchain?.RelativeSysrootPath))
					sysroot = Path.Combine(toolchain.BSPToolchainObject.Directory, toolchain.BSPToolchainObject.Toolchain.RelativeSysrootPath);
				else
				{
					try
					{
						Toolchain tc = XmlTools.LoadObject<Toolchain>(Path.Combine(toolchain.Location, "Toolchain.xml"));
						if (tc != null && tc.RelativeSysrootPath != null)
							sysroot = Path.Combine(toolchain.Location, tc.RelativeSysrootPath);
					}
					catch { }
				}

				if(sysroot == null)
					sysroot = SysrootSynchronizationWindow.ExtractAndValidateSysrootDirectory(toolchain);

				IRemoteFilesystem fs = projectObjects.BuildMachine;
				if (string.IsNullOrEmpty(sysroot) || !fs.IsDirectory(sysroot))
					throw new Exception("Invalid sysroot directory: " + sysroot);

				DiagnosticInformationProvider.LogInfo("Toolchain sysroot: " + sysroot);
				// Plain concatenation works because exe starts with '/'. For example, sysroot
				// "C:/sysroot" and "/usr/bin/python3" give "C:/sysroot/usr/bin/python3".
				string tcExe = sysroot + exe;
				if (!fs.FileExists(tcExe))
				{
					fs.MakeDirectoryRecursive(Utils.GetDirectoryFromFullPath(tcExe), null);
					// The interpreter is copied from the host into the sysroot only when the build
					// machine is local; otherwise the user must copy it manually.
					if (fs.IsLocalHost)
					{
						string err;
						if (!projectObjects.HostMachine.DownloadFile(exe, tcExe, out err))
							throw new Exception("Cannot download " + exe + " to " + tcExe + ": " + err);
					}
					else
						throw new Exception(tcExe + " not found. Please download it from the target manually.");
				}
				m_symbols.pyExecutable = tcExe;

				// Reading the binary to detect the Python version and its debug link needs a local
				// file, so the symbol search runs only on a local build machine.
				if (fs.IsLocalHost)
				{
					string debugLink;
					var bsi = BinaryFormatReader.GetBinaryFormatInfo(tcExe, out debugLink);
					if (bsi.pythonVersion != null)
					{
						// The symbol file path is found on the host, then mirrored under the
						// sysroot the same way as the executable.
						string pyDeb = Reporting.GetSymFilePath(projectObjects.HostMachine, exe, bsi, debugLink);
						string normPyDeb = sysroot + pyDeb;
						// The symbol file is needed either already in the sysroot or on the host;
						// after the optional instructions prompt only the host copy is rechecked,
						// and it is downloaded only when no sysroot copy exists.
						if (!fs.FileExists(normPyDeb) && !projectObjects.HostMachine.FileExists(pyDeb))
						{
							Regex r = new Regex("python+([0-9]+\\.[0-9]+)$");
							var m = r.Match(bsi.pythonVersion);
							if (UserPrompts.AskYesNo("Your system appears to be missing the Python symbols. Do you want to show instructions on installing them?"))
								Process.Start("http://vendor.example/support/pythonsymbols");
							if (!projectObjects.HostMachine.FileExists(pyDeb))
								throw new Exception($"Python symbols for {bsi.pythonVersion} not found. Please try installing the python-dbg package manually.");
						}

						fs.MakeDirectoryRecursive(Utils.GetDirectoryFromFullPath(normPyDeb),null);
						string err;
						// An existing sysroot copy is reused; otherwise the host copy is
						// downloaded.
						if (!fs.FileExists(normPyDeb) && !projectObjects.HostMachine.DownloadFile(pyDeb, normPyDeb, out err))
							throw new Exception("Cannot download " + pyDeb + " to " + normPyDeb + ": " + err);
						DiagnosticInformationProvider.LogInfo("Full path of Python symbol file: " + normPyDeb);
						m_symbols.pySyms = normPyDeb;
					}
				}
			}
		}

		if (projectObjects.IsLinux && needSymbols)
		{

			// The compiled helper is placed in $(TargetDir) on the target. Transfers go to the
			// target machine, not the host.
			if (breakpointModule.ModulePath != null)
			{
				FileTransferAction tr = new FileTransferAction
				{
					SourceHost = projectObjects.ConfiguredGDBMachine,
					DestinationHost = projectObjects.TargetMachine,
					SourceFilePath = breakpointModule.ModulePath,
					DestinationFilePath = "$(TargetDir)/" + Utils.GetFileNameFromFullPath(breakpointModule.ModulePath),
				};

				new VisualGDBPlugin(projectObjects, null, false, false, false, null).UploadSingleFileToTargetMachine(tr);
			}

			if (!string.IsNullOrEmpty(launchParameters.DeployedScriptDirectory))
			{
				DiagnosticInformationProvider.LogInfo("Uploading Python scripts from " + launchParameters.DeployedScriptDirectory + "...");
				// Only top-level *.py files are uploaded, each under its bare file name into
				// $(DeployDir). Subfolders are not included.
				projectObjects.HostMachine.UploadFiles(
						projectObjects.SolutionItemHandler.ReplaceMacrosWithConfigSpecificValue("$(DeployDir)"),
						Directory.GetFiles(projectObjects.SolutionItemHandler.ReplaceMacrosWithConfigSpecificValue(launchParameters.DeployedScriptDirectory), "*.py").Select(x=>new FileUploadEntry(Path.GetFileName(x),x)).ToArray());
			}
		}
	}

	/// <summary>
	/// Compiles the breakpoint source into an unoptimized shared library with debug info. It also
	/// makes the wrapper script that sits beside this assembly reachable from the machine that runs
	/// the analysis.
	/// </summary>
	static PythonModuleLoadInfo m_br_bp(ProjectObjects projectObjects)
	{
		string bp = Compiler.Compile(projectObjects, BreakpointModuleSource, "PythonBreakpointModule.c", "-shared -ggdb -O0");
		string script = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PythonDebugWrapper.py");

		// The host machine is preferred over the build machine for placing the script.
		var analysis = projectObjects.HostMachine ?? projectObjects.BuildMachine;
		if (analysis != null && !analysis.IsLocalHost)
		{
			string node = analysis.TempDirectory + "/com_example_" + Path.GetFileName(script);
			// A copy already in the remote temp folder is reused as is, without being uploaded
			// again.
			if (!analysis.FileExists(node)  && !analysis.UploadFile(node, script))
				throw new Exception("Failed to upload " + script + " to " + node);
			script = node;
		}
		else if (script.Contains(" "))
		{
			// A local path containing a space is avoided by copying the script beside the solution
			// file. An older copy there is overwritten.
			string dest = Path.Combine(Path.GetDirectoryName(projectObjects.SolutionFile),Path.GetFileName(script));
			File.Copy(script, dest, true);
			script = dest;
		}

		return new PythonModuleLoadInfo { ModulePath = bp, ScriptPath = script };
	}

	struct PythonModuleLoadInfo
	{
		public string ScriptPath,
			ModulePath;
		public override string ToString()
		{
			return ScriptPath + " ; " + ModulePath;
		}

		/// <summary>
		/// The trailing space lets the caller add the program path directly. If either path is
		/// missing, both are left out, because the interpreter arguments only make sense with both.
		/// </summary>
		public string ToQuotedArguments()
		{
			if (ScriptPath == null || ModulePath == null)
				return "";
			return string.Format("\"{0}\" \"{1}\" ", ScriptPath, ModulePath);
		}
	}

	/// <summary>
	/// PathConfigurator for Python scripts which remaps deploy dir path to script directory
	/// </summary>
	public class PythonPathMapper:PathConfigurator
	{
		public PythonPathMapper(string useDeployDirForPathType) : base(null)
		{
			m_MacrosForPathType = useDeployDirForPathType;
		}

		/// <summary>
		/// Replaces the deploy-dir prefix of a .py path with the configured macro folder and uses
		/// backslashes. For example, with DeployDir "/home/u/app/" and the macro resolving to
		/// "C:\src", "/home/u/app/pkg/a.py" becomes "C:\src\pkg\a.py". All other paths go to the
		/// base mapping.
		/// </summary>
		public override string ToRemotePath(string macroPath, IRemoteFilesystem fs, IMacroResolver resolver, PathType type = PathType.Deployment)
		{
			if (macroPath != null && macroPath.EndsWith(".py"))
			{
                string d = resolver.ReplaceMacrosWithConfigSpecificValue("$(DeployDir)").TrimEnd('/', '\\');
                if (macroPath.StartsWith(d + "/"))
                {
                    return (resolver.ReplaceMacrosWithConfigSpecificValue(m_MacrosForPathType) +
                        "/" + macroPath.Substring(d.Length + 1)).Replace('/', '\\');
                }
				
			}
			return base.ToRemotePath(macroPath, fs, resolver, type);
		}

		/// <summary>
		/// Reverses ToRemotePath. Here the .py and prefix checks ignore case, and the result
		/// "$(DeployDir)/pkg/a.py" is resolved with forward slashes.
		/// </summary>
		public override string ToLocalPath(string path, IMacroResolver resolver)
		{
            if (path!=null && path.EndsWith(".py", StringComparison.CurrentCultureIgnoreCase))
            {
                string d = resolver.ReplaceMacrosWithConfigSpecificValue(m_MacrosForPathType).TrimEnd('/', '\\');
                if (path.Replace('/', '\\').StartsWith(d + "\\", StringComparison.InvariantCultureIgnoreCase))
                    return resolver.ReplaceMacrosWithConfigSpecificValue("$(DeployDir)/" + path.Substring(d.Length + 1).Replace('\\', '/'));
            }

			return base.ToLocalPath(path, resolver);
		}
	}

	public override CommandLineAction GetProfilingCommandLine(ProfilingContext ctx)
	{
		// Profiling must start a new process under gdbserver, so attaching to a running instance
		// is rejected.
		if (ctx.ExistingInstance != null)
			throw new Exception("Please switch debug start settings to 'New instance' in order to profile it.");

		if (!projectObjects.IsLinux)
			return null;

		string prog = projectObjects.SolutionItemHandler.ReplaceMacrosWithConfigSpecificValue(launchParameters.DebuggedProgram);
		string deployDir = projectObjects.SolutionItemHandler.ReplaceMacrosWithConfigSpecificValue(launchParameters.DeployedScriptDirectory)?.TrimEnd('/','\\');
		// A program under the script folder is rewritten relative to $(DeployDir), because the
		// scripts were uploaded there. For example, "C:\s\x\main.py" with script folder "C:\s"
		// becomes "$(DeployDir)/x/main.py".
		if (prog != null && deployDir != null && prog.Replace('/', '\\').StartsWith(deployDir + "\\", StringComparison.InvariantCultureIgnoreCase))
			prog = "$(DeployDir)/" + prog.Substring(deployDir.Length + 1);
		return new CommandLineAction
		{
			Command = !string.IsNullOrEmpty(launchParameters.GDBServerOverride) ? launchParameters.GDBServerOverride : "gdbserver",
			Arguments = $":{launchParameters.GDBServerPort} {launchParameters.PythonExecutable} {breakpointModule.ToQuotedArguments()}\"{prog}\" {launchParameters.ProgramArguments}",
			WorkingDirectory = string.IsNullOrEmpty(launchParameters.WorkingDirectory) ? "$(DeployDir)" : launchParameters.WorkingDirectory,
			RemoteHost = ctx.GDBServerMachine,
			Environment = launchParameters.ProgramEnvironment== null ? null : ModifiedEnvirionment.FromSingleString(launchParameters.ProgramEnvironment),
		};

	}

	public override bool UsesPythonScripts
	{
		get
		{
			return projectObjects.IsLinux;
		}
	}

	public override void StartDebugging(ProjectObjects projectObjects, IGDBMachine gdb, IRemoteFilesystem gdbServerMachine, IErrorHandler err)
	{
		if (DiagnosticInformationProvider.Settings.Debugger.Python.Other.CheckSymbolConsistency)
		{
			string symFile;
			int offset;
			// If the symbol check is enabled, failing to resolve "main" to an address that has a
			// symbol file is taken to mean the interpreter symbols are missing. The session still
			// continues afterwards.
			if (!gdb.TryResolveAddress("main", out ulong addr) || !gdb.DescribeAddress(addr, out symFile, out offset) || symFile==null)
			{
				if (UserPrompts.AskYesNo("Your system appears to be missing the Python symbols. Do you want to show instructions on installing them?"))
					Process.Start("http://vendor.example/support/pythonsymbols");
			}
		}

		// Core dumps are only loaded and never run. On Linux, gdbserver has already started the
		// process, so execution resumes with continue; elsewhere GDB starts it with run.
		if (!string.IsNullOrEmpty(launchParameters.CoreDumpFile))
		{
			LoadTargetAndSymbols(gdb, SessionStartMode.NoAutoStart, 0, false);
			return;
		}
		if(this.projectObjects.IsLinux)
		{
			LoadTargetAndSymbols(gdb, SessionStartMode.UsingContinue, 0, false);
			return;
		}
		LoadTargetAndSymbols(gdb, SessionStartMode.UsingRun, 0, false);
	}

	public override CommonGDBServerSettings GetGdbServerSettings()
	{
		if (!projectObjects.IsLinux)
			return null;
		// gdbserver startup is detected by its "Listening on port" output, and gdbserver is
		// stopped when the session ends.
		return new CommonGDBServerSettings { TerminateGDBServerOnExit = true, SuccessfullyStartedRegex = "Listening on port" };
	}

	public override void ConfigureGdbStartup(ProjectObjects projectObjects, IGDBMachine gdb, GDBServerConnectionResult gdbConn, GDBStartup gdbMode, IErrorHandler err)
	{
		if (this.projectObjects.IsLinux)
		{
			// The interpreter symbols are loaded, with forward slashes, before connecting, so they
			// are available as soon as the remote process is attached.
			if (!string.IsNullOrEmpty(m_symbols.pySyms))
				gdb.RunConsoleCommand("-file-symbol-file {0}", m_symbols.pySyms.Replace('\\', '/'));

			ConnectToGDBServer(gdb, projectObjects, launchParameters.GDBServerPort, false);
		}
	}

	public override CommandLineAction BuildLaunchCommand(ProjectObjects po)
	{
		string workingDirectory;
		// On Linux the working directory belongs to gdbserver, so none is set for GDB here.
		if (projectObjects.IsLinux)
			workingDirectory = null;
		else
			workingDirectory = string.IsNullOrEmpty(launchParameters.WorkingDirectory) ? "$(TargetDir)" : launchParameters.WorkingDirectory;
		CommandLineAction cmd = CreateGDBLaunchAction(po, launchParameters, workingDirectory);
		bool mi = ProduceGDBMIOutput(cmd);
		// When the launch action already produces MI output the interpreter switch is omitted;
		// "--args" is always needed so the script and its arguments go to the inferior rather
		// than to GDB.
		if (!projectObjects.IsLinux)
		{
			if (!string.IsNullOrEmpty(launchParameters.CoreDumpFile))
				cmd.Arguments = $"{(mi ? "" : "--interpreter mi")} -c \"{launchParameters.CoreDumpFile}\" \"{launchParameters.PythonExecutable}\"";
			else
				cmd.Arguments = $"{(mi ? "--args" : "--interpreter mi --args")} \"{launchParameters.PythonExecutable}\" {breakpointModule.ToQuotedArguments()}{launchParameters.DebuggedProgram} {launchParameters.ProgramArguments}";
		}
		else
		{
			// On Linux GDB receives only the interpreter to read symbols from; the sysroot copy is
			// preferred. The program itself runs under gdbserver.
			cmd.Arguments = $"{(mi ? "" : "--interpreter mi ")}\"{m_symbols.pyExecutable ?? launchParameters.PythonExecutable}\"";
		}

		// On Linux the program environment is passed to gdbserver through the profiling command
		// line instead, so here it is merged only into the local launch.
		if(!projectObjects.IsLinux && cmd != null && launchParameters.ProgramEnvironment!=null)
			cmd.Environment = ModifiedEnvirionment.Merge(cmd.Environment, ModifiedEnvirionment.FromSingleString(launchParameters.ProgramEnvironment), true);

		return cmd;
	}


}
