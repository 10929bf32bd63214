/*
 * Finds a toolchain's builtin preprocessor macros and include directories, and checks which of its
 * tools can be run. The constructor expands $(name) references in the supplied flags and moves
 * each "-include" header out of CFLAGS and CXXFLAGS into IncludedHeaders. GetRawGccSpecs then
 * passes ExtractSpecsFromArgs to GccSpecsReader, which runs the compiler on empty input through
 * RunCompilerProbe. IAR toolchains get extra arguments and include directories from rule files,
 * and ARMCC toolchains are answered from a fixed flag list without running anything.
 * TestToolchainWithMacros probes GCC, G++, GDB and Make in the order of ProgressStepLabels, and
 * RunToolchainTestAction reruns such a test while the user chooses to retry.
 */
using BSPEngine;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Legacy;
using CppProjectEngine.Reconstructed;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZalmeZa.Commands;
using static VisualGDB.Backend.IARRules;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;
using VisualGDBExtensibility;

/// <summary>
/// Manages querying builtin preprocessor macros and builtin include paths.
/// </summary>
public class CompilerSpecsProvider
{
	/// <summary>
	/// Matches $(name) references. Group 1 holds the name, which may contain letters, digits, '_',
	/// '-' and '.'.
	/// </summary>
	private static Regex ReferenceParser = new Regex(@"\$\(([a-zA-Z0-9_\-\.]+)\)");

	/// <summary>
	/// Runs the version probes and readlink. RunCompilerProbe does not use it and creates its own
	/// local runner instead.
	/// </summary>
	protected CommandRunner2 Executor;

	protected BuildEnvironment ConfigSource;

	/// <summary>
	/// Describes the currently selected toolchain
	/// </summary>
	protected readonly ToolchainInfo Toolchain;

	/// <summary>
	/// Passed negated as the last argument to the version probes, except the first Make probe,
	/// which always passes false.
	/// </summary>
	private bool UseCheckForPrototypes;

	/// <summary>
	/// Flags with references expanded and "-include" options removed. RetryWithoutUnsupportedStd
	/// replaces it.
	/// </summary>
	protected ToolFlags ToolFlags;

	public const int MaxCommandLength = 8 * 1024;

	public CompilerSpecsProvider(CommandRunner2 executor, BuildEnvironment configSource, ToolchainInfo toolchain, ToolFlags config, bool bUseCheckForPrototypes = false)
	{
		Executor = executor;
		ConfigSource = configSource;
		Toolchain = toolchain;
		UseCheckForPrototypes = bUseCheckForPrototypes;

		// Null flags become an empty ToolFlags. Only CFLAGS and CXXFLAGS are scanned for
		// "-include", so COMMONFLAGS keeps them.
		var vars = configSource?.BuiltinSubstitutionVariables;
		ToolFlags = RestoreReferences(config, vars) ?? new ToolFlags();
		DetectNonStandardOptions(ref ToolFlags.CFLAGS, IncludedHeaders);
		DetectNonStandardOptions(ref ToolFlags.CXXFLAGS, IncludedHeaders);
	}

	/// <summary>
	/// Handed to GccSpecsReader as a CommandInvoker, which is how a subclass can change the way the
	/// compiler is run.
	/// </summary>
	protected virtual string[] ExtractSpecsFromArgs(string args)
	{
		return RunCompilerProbe(ToolFlags, Toolchain?.GetToolPath(KnownToolchainTool.GCC, true), args, Toolchain.GetEnvironment());
	}

	public static string[] RunCompilerProbe(ToolFlags Config, string gcc, string args, ModifiedEnvirionment environment)
	{
		// The effective CFLAGS are appended after the reader's own arguments.
		string finalArgs = args + " " + Config.GetEffectiveCFLAGS(true);

		string argsFile = null;
		// Long commands, and commands containing '|', go into a response file. This keeps a '|' in
		// the flags from being taken by cmd or sh as a second pipe.
		if(finalArgs.Length > 4096 || finalArgs.Contains("|"))
		{
			var argsBuilder = finalArgs.ToCharArray();
			// Single backslashes become '/', while the pairs \\ and \" are kept by skipping their
			// second character. For example C:\x\"y" becomes C:/x\"y". The loop stops one
			// character early, so a trailing backslash stays.
			for(int i = 0; i < argsBuilder.Length - 1; i++)
			{
				if(argsBuilder[i] == '\\')
				{
					if(argsBuilder[i + 1] == '\\')
						i++;
					else if(argsBuilder[i + 1] == '"')
						i++;
					else
						argsBuilder[i] = '/';
				}
			}
			finalArgs = new string(argsBuilder);
			argsFile = Path.ChangeExtension(AppHost.GetTempFileName(), ".rsp");
			Diagnostics2.Log.Info("Saved the following args to " + argsFile + ": " + finalArgs);
			File.WriteAllText(argsFile, finalArgs);
			// The compiler receives only the quoted "@file" argument, with forward slashes in the
			// path.
			finalArgs = "\"@" + argsFile.Replace('\\', '/') + "\"";
		}

		try
		{
			CommandResult2 output;
			using(var tmp = CommandRunner2.CreateLocal())
			{
				gcc = PathUtil.ToNativePath(gcc);
				if(Platform2.IsPrimaryPlatform)
				{
					if(gcc.Contains(" "))
						gcc = "\"" + gcc + "\"";
					// "type nul" pipes empty input into the compiler. The arguments are expected
					// to make it read from that input.
					var fullCmd = string.Format("/c type nul | {0} {1}", gcc, finalArgs);
					Diagnostics2.Log.Info("Testing local gcc directly cmd " + fullCmd);
					output = tmp.RunCommand("cmd", fullCmd, null, environment, 10000, CommandFlags.None, null);
				}
				else
				{
					if(gcc.Contains(" "))
						gcc = "\\\"" + gcc + "\\\"";
					var fullCmd = string.Format(@"-c ""echo | {0} {1}""", gcc, finalArgs);
					Diagnostics2.Log.Info("Testing local gcc directly: " + fullCmd);
					output = tmp.RunCommand(Environment.GetEnvironmentVariable("SHELL") ?? "sh", fullCmd, null, environment, 10000, CommandFlags.None, null);
				}

				Diagnostics2.Log.Info(string.Format("GCC test exited with code {0}", output.ExitCode));
			}

			if(!output.Success)
				throw new BuildCommandException(output.Action, output.Host, "Failed to extract compiler specs", output.OutputLines?.ToArray(), output.ExitCode, new BuildErrorEntry[0]);


			// The macros come on the standard output and the search paths on the error stream;
			// the specs are read from both.
			return output.OutputLines?.ToArray();
		}
		finally
		{
			// Deleted on success and on failure alike. Errors from the delete are ignored.
			if(argsFile != null)
				try { File.Delete(argsFile); } catch { }
		}
	}

	/// <summary>
	/// Returns the failure as an exception object instead of throwing it, and returns null on
	/// success. Unlike RunCompilerProbe, it starts GCC directly with no shell. For long arguments
	/// it turns every backslash into '/' and attaches the response file to the error entry.
	/// </summary>
	protected BuildCommandException RunGccCommand(CommandRunner2 tool, string args, string workingDirectory, out string[] lines, out int retCode, ProgressBridge progress, int timeout = 10 * 1000, string gccPath = null)
	{
		string argsFile = null;
		BuildErrorEntry responseFile = default(BuildErrorEntry);

		if(args.Length > 4096)
		{
			argsFile = Path.ChangeExtension(AppHost.GetTempFileName(), ".rsp");
			args = args.Replace('\\', '/');
			File.WriteAllText(argsFile, args);
			responseFile = new BuildErrorEntry(argsFile, args, false);
			args = "\"@" + argsFile.Replace('\\', '/') + "\"";
		}

		var gcc = gccPath ?? Toolchain.GetToolPath(KnownToolchainTool.GCC, true);
		var environment = Toolchain.GetEnvironment();
		// Each output line is also sent to the progress log while the command runs.
		var execResult = tool.RunCommand(gcc, args, workingDirectory, environment, timeout, CommandFlags.None, new OutputLineHandler(progress.Log));

		lines = execResult.OutputLines?.ToArray();
		retCode = execResult.ExitCode;

		if(argsFile != null)
		{
			try { System.IO.File.Delete(argsFile); }
			catch { }
		}

		if(!execResult.Success)
			return new BuildCommandException(execResult.Action, tool.HostSettings, "Failed to run GCC", lines, retCode, new[] { responseFile });
		return null;
	}

	/// <summary>
	/// Holds the header names taken from "-include" options, each mapped to true. It is a field
	/// initializer, so it exists before the constructor body fills it.
	/// </summary>
	protected Dictionary<string, bool> IncludedHeaders = new Dictionary<string, bool>();

	private static void DetectNonStandardOptions(ref string cflags, Dictionary<string, bool> forcedIncludes)
	{
		if(cflags == null)
			return;

		while(true)
		{
			// The leading space also lets the search match at the start of the string. The
			// position found in the padded string is where "-include" starts in cflags, and the
			// file name starts 9 characters later. For "-O2 -include a.h -g", pos is 4 and the
			// name "a.h" starts at 13. The option is cut out, leaving "-O2  -g".
			int pos = (" " + cflags).IndexOf(" -include ");
			if(pos == -1)
				break;
			int pos2 = cflags.IndexOf(' ', pos + 9);
			if(pos2 == -1)
				pos2 = cflags.Length;

			forcedIncludes[cflags.Substring(pos + 9, pos2 - (pos + 9)).Trim()] = true;
			cflags = cflags.Substring(0, pos) + cflags.Substring(pos2);
		}
	}

	/// <summary>
	/// Runs GCC and extracts preprocessor macros and include directories
	/// </summary>
	/// <returns>Parsed settings or throws BuildCommandException if GCC could not be run</returns>
	public RawGCCSpecs GetRawGccSpecs(string longNameMode = "c++")
	{
		string additionalArgs = null;
		// For IAR, the macro-dumping command comes from the rule file, and "--c++" is put in front
		// of it in c++ mode.
		if(Toolchain?.Subtype == ToolchainSubtype.IAR)
		{
			additionalArgs = KnownDataFiles.IARRules.Value.MacroDumpingCommand;
			if(longNameMode == "c++")
				additionalArgs = "--c++ " + additionalArgs;
		}
		else if(Toolchain?.Subtype == ToolchainSubtype.ARMCC)
		{
			// ARMCC returns without running anything. "-DFOO=1 -I$(ToolchainDir)/inc" gives the
			// macro FOO=1 and the directory <toolchain directory>/inc.
			var rc = KnownDataFiles.ARMCCProfile.GetBuiltinFlags().Split(' ');
			return new RawGCCSpecs() { PreprocessorMacros = rc.Where(m => m.StartsWith("-D")).Select(n => CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(n.Substring(2), false)).ToList(), RawIncludeDirs = rc.Where(n => n.StartsWith("-I")).Select(n => n.Substring(2).Replace("$(ToolchainDir)", Toolchain.ToolchainDirectory)).ToList() };
		}

		var ret = GccSpecsReader.ReadRawGccSpecs(new CommandInvoker(ExtractSpecsFromArgs), longNameMode, additionalArgs);

		if(Toolchain?.Subtype == ToolchainSubtype.IAR)
		{
			// IAR implicit include directories from every matching ruleset are added, but only
			// when they exist under the toolchain directory.
			foreach(var set in KnownDataFiles.IARRules.Value.LookupRulesets(Toolchain.ToolchainDirectory, false))
			{
				foreach(var item in set.ImplicitIncludeDirs.EnsureNotNull())
				{
					string fullPath = Path.Combine(Toolchain.ToolchainDirectory, item);
					if(Directory.Exists(fullPath))
						ret.RawIncludeDirs.Add(fullPath);
				}
			}
		}

		//Fixing LXSS inconsistencies
		if(Executor?.target is CommandRunnerBase bash)
			if(ret?.RawIncludeDirs != null)
				for(int i = 0; i < ret.RawIncludeDirs.Count; i++)
				{
					// When a reported path maps to a Windows path that does not exist, "readlink
					// -f" resolves it on the target. The entry is replaced by the resolved
					// target-side path only if that path's Windows mapping exists, so the list
					// stays in the target's path form.
					string resolvedPath = bash.ToWindowsPath(ret.RawIncludeDirs[i]);
					if(resolvedPath != null && !Directory.Exists(resolvedPath))
					{
						Diagnostics2.Log.Info("GCC reported an LXSS include path that is unreadable from the Windows side: " + ret.RawIncludeDirs[i] + ". Trying to resolve it with readlink...");
						var readlink = Executor.RunCommand("readlink", "-f \"" + ret.RawIncludeDirs[i] + "\"", null, null, -1, CommandFlags.None, null);
						string fixedPath = readlink.OnlyMeaningfullStdOutLine;
						if(fixedPath != null)
						{
							Diagnostics2.Log.Info("Path resolved to " + fixedPath + ". Validating...");
							resolvedPath = bash.ToWindowsPath(fixedPath);
							if(resolvedPath != null && Directory.Exists(resolvedPath))
							{
								Diagnostics2.Log.Info("Resolved path successfully mapped to " + resolvedPath + ".");
								ret.RawIncludeDirs[i] = fixedPath;
							}
						}
					}
				}
		return ret;
	}


	/// <summary>
	/// If the compiler rejected a -std=... argument, removes such arguments from CXXFLAGS and retries retrieving the specs.
	/// </summary>
	protected void RetryWithoutUnsupportedStd(ToolchainTestResult operation, Exception ex)
	{
		var cle = ex as BuildCommandException;
		// Acts only on a BuildCommandException whose output has gcc's "unrecognized command line
		// option '-std=" line. Any other failure is left alone.
		if(!(ex is BuildCommandException) || cle.OutputLines?.FirstOrDefault(x => x.Contains("error: unrecognized command line option '-std=")) == null)
			return;

		// The flags are rebuilt from an empty ToolFlags merged with the current ones before
		// CXXFLAGS is edited. Every token that starts with "-std" is removed, so "-O2 -std=c++17
		// -g" becomes "-O2 -g".
		ToolFlags = new ToolFlags().Merge(ToolFlags);
		if(ToolFlags.CXXFLAGS != null)
			ToolFlags.CXXFLAGS = string.Join(" ", ToolFlags.CXXFLAGS.Split(' ').Where(x => !x.StartsWith("-std")).ToArray());

		try
		{
			// Makes up to three attempts in c++ mode. The first exception ends all attempts,
			// leaving RetryFixedFlags false.
			for(int i = 0; i < 3 && operation.RawSpecs == null; i++)
				operation.RawSpecs = GetRawGccSpecs();
			if(operation.RawSpecs != null)
				operation.RetryFixedFlags = true;
		}
		catch
		{
		}
	}

	public ToolchainTestResult TestToolchain(IItemizedProgressReporter progress) => TestToolchainWithMacros(progress, null);


	/// <summary>
	/// Tests the selected toolchain and computes any custom core flags that might be needed to use the selected toolchain
	/// </summary>
	/// <param name="progress">Progress reporter to feed the results to</param>
	public ToolchainTestResult TestToolchainWithMacros(IItemizedProgressReporter progress, Dictionary<string, string> variables)
	{
		// Each of the four tools reports exactly one progress task, completed or skipped, in the
		// order of ProgressStepLabels.
		var environment = Toolchain.GetEnvironment();
		bool gxxAvailable = false;

		progress.ThrowIfCanceled = true;
		ToolProbeResult gccRecord = null;
		var logger = new ProgressBridge(progress);
		var gccPath = Toolchain.GetToolPath(KnownToolchainTool.GCC, false);
		if(gccPath != null)
		{
			gccRecord = ToolVersionProbe.GetCompilerVersion(Executor, gccPath, environment, new OutputLineHandler(logger.Log), !UseCheckForPrototypes);
			progress.ReportTaskCompletion(true);
		}
		else
			progress.SkipCurrentTask();

		var gxxPath = Toolchain.GetToolPath(KnownToolchainTool.GXX, false);
		if(gxxPath != null)
		{
			var gxxInfo = ToolVersionProbe.GetCompilerVersion(Executor, gxxPath, environment, new OutputLineHandler(logger.Log), !UseCheckForPrototypes);
			if(gxxInfo != null)
				gxxAvailable = true;
			// When GCC is missing or its probe returned nothing, the G++ result stands in as the
			// GCC result.
			if(gccRecord == null)
				gccRecord = gxxInfo;
			progress.ReportTaskCompletion(true);
		}
		else
			progress.SkipCurrentTask();

		ToolProbeResult gdbInfo = null;
		string id = null;
		var gdbPath = Toolchain.GetToolPath(KnownToolchainTool.GDB, false);
		if(gdbPath != null)
		{
			// For the alternative GDB binary, the ID found in variables is probed instead of the
			// path and returned as GdbOverridePath.
			if(gdbPath == GdbSettings.AlternativeGdb.BinaryToCheck && variables != null)
				variables.TryGetValue(GdbSettings.AlternativeGdb.ID, out id);
			gdbInfo = ToolVersionProbe.GetGdbVersion(Executor, id ?? gdbPath, environment, new OutputLineHandler(logger.Log), !UseCheckForPrototypes);
			progress.ReportTaskCompletion(true);
		}
		else
			progress.SkipCurrentTask();

		var makePath = Toolchain.GetToolPath(KnownToolchainTool.Make, false);
		if(makePath != null)
		{
			// Make results are not stored in the returned result. This step only runs the probes
			// and logs them.
			if(ToolVersionProbe.GetMakeVersion(Executor, makePath, environment, new OutputLineHandler(logger.Log), false) == null)
			{
				var tmp = Executor.RunCommand(makePath, "-V MAKE_VERSION", null, environment, 10000, CommandFlags.None, null);
				if(tmp.OnlyMeaningfullStdOutLine != null)
					new ToolProbeResult() { Version = tmp.OnlyMeaningfullStdOutLine };
				else
					ToolVersionProbe.GetMakeVersion(Executor, makePath, environment, new OutputLineHandler(logger.Log), !UseCheckForPrototypes);
			}
			progress.ReportTaskCompletion(true);
		}
		else
			progress.SkipCurrentTask();

		bool linuxAvailable = false;
		bool localToolsAvailable = false;

		// Both del and cp are treated as available only when an executor exists and is not
		// Windows-native.
		var isLinux = Executor != null && !Executor.IsWindowsNative;
		localToolsAvailable = isLinux;
		linuxAvailable = isLinux;

		return new ToolchainTestResult() { DelAvailable = linuxAvailable, CpAvailable = localToolsAvailable, GxxAvailable = gxxAvailable, GccResult = gccRecord, GdbResult = gdbInfo, GdbOverridePath = id };
	}

	/// <summary>
	/// Holds the outcome of a toolchain test. Error, RetryFixedFlags and RawSpecs are set by
	/// callers, not by TestToolchainWithMacros.
	/// </summary>
	public class ToolchainTestResult
	{
		public bool DelAvailable, CpAvailable, GxxAvailable;

		public ToolProbeResult GccResult;

		public ToolProbeResult GdbResult;
		public Exception Error;
		public string GdbOverridePath;

		public bool RetryFixedFlags;
		public RawGCCSpecs RawSpecs;

		/// <summary>
		/// Writes makefile variables only for the tools found missing, so a makefile can fall back
		/// to other commands.
		/// </summary>
		public void WriteMakeOptions(StreamWriter ret)
		{
			ret.WriteLine("#Additional options detected from testing the toolchain");
			if(!DelAvailable)
				ret.WriteLine("USE_DEL_TO_CLEAN := 1");
			if(!CpAvailable)
				ret.WriteLine("CP_NOT_AVAILABLE := 1");
		}
	}

	public static string[] ProgressStepLabels = new[] { "Checking GCC...", "Checking G++...", "Checking GDB...", "Checking Make..." };

	/// <summary>
	/// Expands any variables in the input string based on the variable values provided. Does not expand unknown variables.
	/// </summary>
	private static string ExpandVariable(string input, Dictionary<string, string> variables)
	{
		// Returns the input unchanged when it has no '$' or no variables are given. Names that are
		// not found are left as literal text. For example "$(A)/inc" with A=C:\x gives "C:\x/inc",
		// while "$(B)" stays as it is.
		if(string.IsNullOrEmpty(input) || input.IndexOf('$') == -1 || variables == null)
			return input;

		int start = 0;
		var builder = new StringBuilder();
		foreach(Match m in ReferenceParser.Matches(input))
		{
			string name = m.Groups[1].ToString();
			if(variables.TryGetValue(name, out string value))
			{
				int nextStart = m.Groups[0].Index;
				builder.Append(input.Substring(start, nextStart - start));
				builder.Append(value);
				start = nextStart + m.Groups[0].Length;
			}
		}

		if(start < input.Length)
			builder.Append(input.Substring(start));
		return builder.ToString();
	}

	/// <summary>
	/// Each element is expanded and then split on spaces, and empty results are dropped. An element
	/// "$(LIBS)" with LIBS="a b" becomes the two entries "a" and "b".
	/// </summary>
	private static string[] ExpandVariables(string[] parts, Dictionary<string, string> variables)
	{
		if(parts == null)
			return null;

		List<string> expanded = new List<string>();
		for(int i = 0; i < parts.Length; i++)
		{
			var str = ExpandVariable(parts[i], variables);
			if(string.IsNullOrEmpty(str))
				continue;

			var splitexp = str.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if(splitexp.Length == 1)
				expanded.Add(splitexp[0]);
			else
				expanded.AddRange(splitexp);
		}
		return expanded.ToArray();
	}

	private ToolFlags RestoreReferences(ToolFlags cfg, Dictionary<string, string> variables)
	{
		if(cfg == null)
			return null;

		// Expansion is applied to the ToolFlags that Merge(null) returns. The fields listed below
		// are the only ones expanded.
		ToolFlags flags = cfg.Merge(null);

		flags.CFLAGS = ExpandVariable(flags.CFLAGS, variables);
		flags.CXXFLAGS = ExpandVariable(flags.CXXFLAGS, variables);
		flags.LDFLAGS = ExpandVariable(flags.LDFLAGS, variables);
		flags.ASFLAGS = ExpandVariable(flags.ASFLAGS, variables);
		flags.COMMONFLAGS = ExpandVariable(flags.COMMONFLAGS, variables);

		flags.IncludeDirectories = ExpandVariables(flags.IncludeDirectories, variables);
		flags.PreprocessorMacros = ExpandVariables(flags.PreprocessorMacros, variables);
		flags.AdditionalLibraryDirectories = ExpandVariables(flags.AdditionalLibraryDirectories, variables);
		flags.AdditionalLibraries = ExpandVariables(flags.AdditionalLibraries, variables);
		flags.AdditionalLinkerInputs = ExpandVariables(flags.AdditionalLinkerInputs, variables);
		flags.AdditionalFrameworks = ExpandVariables(flags.AdditionalFrameworks, variables);
		flags.LinuxPackages = ExpandVariables(flags.LinuxPackages, variables);

		return flags;
	}

	/// <summary>
	/// Repeats the itemized action until it returns or the user cancels. A result carrying Error is
	/// shown through the exception handler but still returned. A null result raises an exception
	/// that reaches the error dialog.
	/// </summary>
	internal static _ReturnType RunToolchainTestAction<_ReturnType>(ItemizedAction<_ReturnType> action, string[] customItems) where _ReturnType : ToolchainTestResult, new()
	{
		for( ; ; )
		{
			_ReturnType result = null;
			try
			{
				result = AppHost.ActionRunner.RunItemized(action, "VisualGDB is testing the selected toolchain", DetailedErrorWindow.ToolchainExceptionHandler, customItems);
				if(result == null)
					throw new Exception("No additional information available. Please contact support@vendor.example");
				var parsedError = false;
				if(result.Error != null)
					DetailedErrorWindow.ToolchainExceptionHandler(result.Error, ref parsedError);
				return result;
			}
			catch(DialogException err)
			{
				switch(err.Result)
				{
					// OK and Abort both cancel. Retry and any unlisted choice run the action
					// again.
					case CommonDialogResult.OK:
					case CommonDialogResult.Abort:
						throw new System.OperationCanceledException();
					case CommonDialogResult.Retry:
						continue;
					// Ignore returns the result if one was already obtained, and otherwise a new
					// default result.
					case CommonDialogResult.Ignore:
						if(result == null)
							result = new _ReturnType();
						return result;
					default:
						continue;
				}
			}
		}
	}

	/// <summary>
	/// Treats each line of the input file as one flag set and replaces it with the expanded -I/-D
	/// list. The output goes to ExpandedCFLAGS.txt in the input file's folder. The toolchain is
	/// checked once, before any line is processed.
	/// </summary>
	public static void ExpandFlagFile(string llvmPath, string inputFile)
	{
		System.Console.WriteLine("Loading toolchain list...");
		string[] patchSetFlags = File.ReadAllLines(inputFile);
		if(AppHost.FrameworkCatalog.Toolchains.AllToolchains.FirstOrDefault(x => PathUtil.PathsEqual(x.Location, llvmPath)) == null)
			throw new Exception("No toolchain is registered in " + llvmPath);

		for(int i = 0; i < patchSetFlags.Length; i++)
		{
			System.Console.WriteLine($"Checking flag set #{i}/{patchSetFlags.Length}...");
			patchSetFlags[i] = ExpandFlagSet(llvmPath, patchSetFlags[i]);
		}
		File.WriteAllLines(Path.Combine(Path.GetDirectoryName(inputFile), "ExpandedCFLAGS.txt"), patchSetFlags);
	}

	public static string ExpandFlagSet(string llvmPath, string inputFile)
	{
		// The flag set goes into COMMONFLAGS and is read in "c" mode. The output joins the include
		// directories, then each macro's string form, with ';'. For example directory /a and macro
		// X=1 give "-I/a;-DX=1".
		var tool = (AppHost.FrameworkCatalog.Toolchains.AllToolchains.FirstOrDefault(x => PathUtil.PathsEqual(x.Location, llvmPath)) ?? throw new Exception("No toolchain is registered in " + llvmPath)).Evaluate(null, new EvaluationContext2(TransportType.None));
		var reader = new CompilerSpecsProvider(CommandRunner2.CreateLocal(), new BuildLogSink(), tool, new ToolFlags() { COMMONFLAGS = inputFile }, false);
		var result = reader.GetRawGccSpecs("c");
		return string.Join(";", result.RawIncludeDirs.Select(n => "-I" + n).Concat(result.PreprocessorMacros.Select(n => $"-D{n}")));
	}
}
