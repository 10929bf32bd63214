/*
 * Serves as the console entry point: Main handles a few special first arguments itself (an endless
 * WSL probe loop, build-log regex profiling, refactor scripts) and hands everything else to
 * RunMain, turning any exception into a printed message and exit code 1. RunMain first checks
 * commands that must come as the first argument. It then walks every argument in order: a switch
 * starting with '/' either sets the build mode or an option, or runs an action and returns at
 * once; a package file is installed; anything else is collected as a project. Each collected
 * project is then built, debugged, traced or tested in turn, with RunTraceSession and RunUnitTests
 * driving the sessions. AppHost.ActionRunner is the global state involved: RunMain sets it, and
 * TeamSettingsScope swaps it out and restores it on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Threading;
using BSPEngine;
using ManagedLibSSH2.Connections;
using MeldeTia;
using ZalmeZa.Building;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Backend.TeamSettings;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDBExtensibility;
using VisualTTY;

internal class CommandLineRunner
{
	/// <summary>
	/// Only RunMain runs inside the try block, so argument errors in the three special modes above
	/// it are not caught here. The value RunMain returns becomes the process exit code.
	/// </summary>
	public static void Main(string[] args)
	{
		// Diagnostic output starts off. The /diag switch in RunMain turns it back on.
		Diagnostics4.SetShowDiagnosticOutput(false);
		CommandFlags flags = default(CommandFlags);
		// With no arguments FirstOrDefault yields null, and the "?? false" makes the test false
		// instead of throwing.
		if (args.FirstOrDefault()?.StartsWith("/lxsstest") ?? false)
		{
			flags |= CommandFlags.LXSSPath;
			AppHost.ActionRunner = new AppHost.ConsoleActionRunner(new ConsoleOutputSink(), null);
			int iteration = 0;
			// This loop has no exit condition, so the process runs until it is killed. Each pass
			// runs "uname -a" in the default WSL distribution and then prints a counter such as
			// "+[0]", "+[1]".
			while (true)
			{
				WslCommandRunner.Run(AppHost.WslDistributions.GetDefault(), "uname", "-a", flags, true);
				Console.WriteLine(string.Format("+[{0}]", iteration));
				iteration++;
			}
		}

		string firstArg = args.FirstOrDefault();
		// The log path comes from args[1]. Without it the index throws, and that exception is
		// outside any try block.
		if (firstArg?.StartsWith("/scanlog") == true)
		{
			BuildLogParser parser = new BuildLogParser(null, default(BuildLogContext), null, null);
			string logFile = args[1];
			Console.WriteLine("Scanning " + logFile + " for build-related messages...");
			DateTime start = DateTime.Now;
			int lineNumber = 0;
			RegexProfiler profiler = new RegexProfiler();
			DateTime lastReport = DateTime.MinValue;
			// The profiler is attached before any line is parsed, so every regex the parser
			// evaluates is timed.
			VisualGDB.Backend.RegularExpressionCollection.Instance.AttachProfiler(profiler);
			string[] lines = File.ReadAllLines(logFile);
			foreach (string line in lines)
			{
				parser.ParseAndFormatBuildLogLine(line, OutputLineType.Raw, null);
				// Progress is printed at most about once a second. Because lastReport starts at
				// DateTime.MinValue, the first line triggers a report at once, and "\r" overwrites
				// the previous report.
				if ((DateTime.Now - lastReport).TotalSeconds > 1)
				{
					Console.Write(string.Format("\r[{0}/{1}]. Press any key to stop...     ", lineNumber, lines.Length));
					lastReport = DateTime.Now;
				}
				lineNumber++;
				// Any key press ends the scan early. The key is only checked, not read, and the
				// summary below still prints.
				if (Console.KeyAvailable)
					break;
			}

			TimeSpan elapsed = DateTime.Now - start;
			Console.WriteLine(string.Format("\nScanned {0} lines in {1:f0} msec", lines.Length, elapsed.TotalMilliseconds));
			Console.WriteLine("--------------------------------------");
			TimeSpan otherRegexTime = default(TimeSpan);
			// Each regex with 100 ms or more of total time gets a line of its own, and the faster
			// ones are summed. For example, records of 250, 40 and 30 ms print the 250 ms record
			// plus "All other regexes: 70 msec".
			foreach (RegexProfiler.RegexRecord record in profiler.AllRecords)
			{
				if (record.TotalTime.TotalMilliseconds < 100)
					otherRegexTime += record.TotalTime;
				else
					Console.WriteLine(record.ToString());
			}
			Console.WriteLine(string.Format("All other regexes: {0:f0} msec", otherRegexTime.TotalMilliseconds));
			Console.WriteLine(string.Format("Total: {0:f0} msec", elapsed.TotalMilliseconds));
			return;
		}

		if (firstArg?.StartsWith("/refactor") == true)
		{
			// Every argument after "/refactor" is passed on to the script.
			RefactorScript(args.Skip(1).ToArray());
			return;
		}

		try
		{
			Environment.ExitCode = RunMain(args);
		}
		catch (Exception ex)
		{
			// With verbose logging the full exception text is printed; otherwise only the message
			// is.
			if (Diagnostics4.VerboseLogging)
				Console.WriteLine("VisualGDB found an error: " + Dialogs2.GetExceptionText(ex, false));
			else
				Console.WriteLine("VisualGDB found an error: " + ex.Message);
			Environment.ExitCode = 1;
			// This return skips the connection disposal below, so that disposal happens only after
			// RunMain returns normally.
			return;
		}

		// Both null-conditionals let this line do nothing when no runner or no connection set
		// exists.
		AppHost.ActionRunner?.Connections?.Dispose();
	}

	/// <summary>
	/// Default settings are created before the edition check. The script gets a temp path that
	/// includes the process ID, so two processes running at once use different paths.
	/// </summary>
	static void RefactorScript(string[] args)
	{
		ConfigurationLocator.CreateDefaultSettings();
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
		{
			Console.WriteLine("Your edition of VisualGDB does not support RefactorScripts.");
			return;
		}

		FileCollection.RunScript(Path.Combine(Path.GetTempPath(), "RefactorScript." + Process.GetCurrentProcess().Id),
			args, Console.WriteLine, false);
	}

	/// <summary>
	/// Assembly.GetTypes throws ReflectionTypeLoadException if any type in the assembly cannot be
	/// loaded, so the location is returned only after every type and its public methods were
	/// enumerated without error.
	/// </summary>
	static string GetVerifiedAssemblyLocation(Type type)
	{
		foreach (var t in type.Assembly.GetTypes())
		{
			foreach (var m in t.GetMethods())
			{
			}
		}

		return type.Assembly.Location;
	}

	/// <summary>
	/// The HashSet drops duplicate locations, so several types from one assembly would yield a
	/// single entry. /selftest prints each entry followed by " - OK".
	/// </summary>
	public static string[] GetSelfTestNames()
	{
		return new HashSet<string>(new string[] {
			GetVerifiedAssemblyLocation(typeof(CommandCompletionProvider)),
		}).ToArray();
	}

	/// <summary>
	/// Returns the process exit code. The order matters: /break is checked first, then commands
	/// that must be the first argument, then the general switch loop, and only then the collected
	/// projects.
	/// </summary>
	private static int RunMain(string[] args)
	{
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(new ConsoleOutputSink(), null);
		BuildMode mode = BuildMode.BuildOnly;
		bool pauseOnLaunch = false;
		List<string> projects = new List<string>();
		IDELevelProjectInfoForDebugging ideInfo = null;
		ProjectBuilder.BuildSettings customLaunchInfo = new ProjectBuilder.BuildSettings()
		{
			WorkingDirectory = Environment.CurrentDirectory
		};

		// /break needs an agent number. Constructing a named Semaphore opens the existing one if
		// it is already there, so Release signals the agent that waits on
		// "VisualGDBAgent_Break_<number>".
		if (args.Length >= 2 && args[0].ToLower() == "/break")
		{
			var parsed = new Semaphore(0, int.MaxValue, string.Format("VisualGDBAgent_Break_{0}", args[1]));
			parsed.Release();
			parsed.Close();
			Console.WriteLine("Sent a break request to VisualGDB Agent #{0}", args[1]);
			return 0;
		}

		int suspendedVSPID = 0;
		bool noInlineFunctions = false;
		bool speedTestUnitTests = false;
		TestFilterOptions testOptions = new TestFilterOptions() { OutputTarget = OutputMode.Console };
		TracingParameterSet traceParameters = new TracingParameterSet();
		Diagnostics4.j();

		string exeName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
		string firstArg = args.FirstOrDefault();
		// Unlike the loop below, these first-argument commands compare case-sensitively. Each
		// needs a minimum argument count; with fewer arguments it falls through to the loop, where
		// no branch matches it.
		if (firstArg == "/install")
			return MSBuildInstaller.RunFromArguments(args);

		if (firstArg == "/trace2xml" && args.Length >= 2)
		{
			XMLTraceReport.FromBinaryTraceReport(args[1], Path.ChangeExtension(args[1], ".xml"));
			return 0;
		}

		if (firstArg == "/prj2cmake" && args.Length >= 6)
		{
			string targetDir = args[1];
			// args[1] is the target directory and args[2] the project to load. args[3] is joined
			// to the directory as the output file, and args[4] and args[5] are passed through.
			ProjectToCMakeConverter.WriteCMakeLists(ProjectToCMakeConverter.Load(args[2]), Path.Combine(targetDir, args[3]), args[4], args[5]);
			return 0;
		}

		if (firstArg == "/vitisbsp" && args.Length >= 5)
			return XilinxSubsystemController.n(args[1], args[2], args[3], args[4]);

		if (firstArg == "/ExpandToolchainFlags" && args.Length >= 3)
		{
			// The arguments are passed in reverse order: args[2] first, then args[1].
			CompilerSpecsProvider.ExpandFlagFile(args[2], args[1]);
			return 0;
		}

		// Arguments are handled left to right, so a later mode switch overrides an earlier one;
		// "/build /clean x.vgdbsettings" ends in CleanOnly. Matching uses the lowercased text,
		// while most values are cut from the original arg. /vspid:, /dumpsettings:, /setkey: and
		// /testkconfig: take their values from lcase, so those values arrive lowercased.
		foreach (var arg in args)
		{
			string lcase = arg.ToLower();

			// A switch that matches no branch below falls through every test and is ignored
			// without a message.
			if (arg.Length > 0 && arg[0] == '/')
			{
				if (lcase == "/build")
					mode = BuildMode.BuildOnly;
				else if (lcase == "/rebuild")
					mode = BuildMode.RebuildOnly;
				else if (lcase == "/clean")
					mode = BuildMode.CleanOnly;
				else if (lcase == "/pause")
					pauseOnLaunch = true;
				else if (lcase == "/launch")
					mode = BuildMode.BuildAndDebug;
				else if (lcase == "/msbuild")
					mode = BuildMode.MSBuild;
				else if (lcase == "/msbuild-clean")
					mode = BuildMode.MSBuildClean;
				else if (lcase == "/prebuild")
					mode = BuildMode.PreBuild;
				else if (lcase == "/postbuild")
					mode = BuildMode.PostBuild;
				else if (lcase == "/runtests")
					mode = BuildMode.RunUnitTests;
				else if (lcase == "/trace")
					mode = BuildMode.TraceProjectRun;
				else if (lcase == "/listtests")
				{
					// /listtests uses the same mode as /runtests. ListOnly then makes RunUnitTests
					// print the discovered test IDs without running them.
					mode = BuildMode.RunUnitTests;
					testOptions.ListOnly = true;
				}
				else if (lcase == "/noinline")
					noInlineFunctions = true;
				else if (lcase == "/v")
					Diagnostics4.EnableVerboseOutput(true, false);
				else if (lcase == "/decover")
					speedTestUnitTests = true;
				else if (lcase == "/diag")
					Diagnostics4.SetShowDiagnosticOutput(true);
				else if (lcase.StartsWith("/vspid:"))
				{
					// 7 is the length of "/vspid:". A non-numeric value makes int.Parse throw, and
					// Main reports that as exit code 1.
					suspendedVSPID = int.Parse(lcase.Substring(7));
				}
				else if (lcase.StartsWith("/vagrant_ssh:"))
				{
					// 13 is the length of "/vagrant_ssh:". An unknown ID throws; a machine listed
					// without an ID or Vagrantfile only prints usage, and parsing then continues
					// with the next argument.
					var vagrantVMIdentifier = VagrantHelper.FindMachine(arg.Substring(13), null);
					if (!vagrantVMIdentifier.IsValid)
					{
						Console.WriteLine("Usage: " + exeName
							+ " /vagrant_ssh:<vagrant machine ID> to open a graphical SSH client to the specified Vagrant VM");
					}
					else
					{
						Console.WriteLine("Preparing a Vagrant VM...");
						SSHConnectionSettings ssh = VagrantHelper.CreateConnectionSettings(vagrantVMIdentifier, null);
						// TryConnect returns null on failure. The key wait keeps the message on
						// screen before the process exits with 0.
						SshConnectionInfo client = SshConnectionInfo.TryConnect(ssh);
						if (client == null)
						{
							Console.WriteLine("Connection to target failed. Please use Tools->SSH Host Manager in Visual Studio to diagnose it.");
							Console.WriteLine("Press any key to continue...");
							Console.ReadKey();
							return 0;
						}

						SshTerminalLauncher.Launch(client, ssh, null, false);
						return 0;
					}
				}
				else if (lcase == "/pkgmgr")
					ShowPackageManager();
				else if (lcase == "/livewatch")
					return ShowLiveWatch(args);
				else if (lcase == "/about")
					ShowAbout();
				else if (lcase == "/intro")
					ShowIntro();
				else if (lcase == "/qemu")
					ShowQemuVMList();
				else if (lcase.StartsWith("/dumpsettings:"))
				{
					// Everything after the first ':' is passed on, in lowercase because it comes
					// from lcase.
					VisualGDB.Builder.SettingsDumper.DumpSettingsSchema(lcase.Substring(lcase.IndexOf(':') + 1));
					return 0;
				}
				else if (lcase.StartsWith("/setkey:"))
				{
					// The hex text is read two characters per byte, so 24 hex characters give 12
					// bytes. An odd trailing character is dropped because Length / 2 rounds down,
					// and a non-hex pair makes byte.Parse throw.
					string key = lcase.Substring(8);
					byte[] bkey = new byte[key.Length / 2];
					for (int i = 0; i < bkey.Length; i++)
						bkey[i] = byte.Parse(key.Substring(i * 2, 2), global::System.Globalization.NumberStyles.HexNumber);

					// Any length other than 12 bytes throws, and Main turns that into exit code 1.
					if (bkey.Length != 12)
						throw new global::System.Exception("");

					AppHost.OpenRegistryKey(true).SetValue("RegistrationKey", bkey);

					global::System.Console.WriteLine("Key updated");
					return 0;
				}
				else if (lcase.StartsWith("/config:") && string.IsNullOrEmpty(customLaunchInfo.Configuration))
					customLaunchInfo.Configuration = arg.Substring(8);
				else if (lcase.StartsWith("/platform:") && string.IsNullOrEmpty(customLaunchInfo.Platform))
					customLaunchInfo.Platform = arg.Substring(10);
				else if (lcase.StartsWith("/solution:"))
					customLaunchInfo.SolutionPath = arg.Substring(10);
				else if (lcase.StartsWith("/si"))
				{
					var sig = new MachineFingerprint().Fingerprint;
					var sb = new StringBuilder();
					foreach (var value in sig)
						sb.AppendFormat("{0:X2}", value);
					Console.WriteLine(sb.ToString());
					return 0;
				}
				else if (lcase.StartsWith("/selftest"))
				{
					foreach (string loc in GetSelfTestNames())
						Console.WriteLine(loc + " - OK");
					return 0;
				}
				else if (lcase.StartsWith("/output:"))
					testOptions.OutputPath = arg.Substring(8);
				else if (lcase.StartsWith("/vsoutput:"))
				{
					testOptions.OutputPath = arg.Substring(10);
					testOptions.OutputTarget = OutputMode.VisualStudio;
				}
				else if (lcase.StartsWith("/testregex:"))
					testOptions.TestNamePattern = new Regex(arg.Substring(11));
				else if (lcase.StartsWith("/attrregex:"))
					testOptions.AttributePattern = new Regex(arg.Substring(11));
				else if (lcase.StartsWith("/traceconfig:"))
					traceParameters.FileName = arg.Substring(13);
				else if (lcase.StartsWith("/tracereport:"))
					traceParameters.ReportFile = Path.GetFullPath(arg.Substring(13));
				else if (lcase.StartsWith("/xmltracereport:"))
					traceParameters.ExportedDescription = Path.GetFullPath(arg.Substring(16));
				else if (lcase.StartsWith("/skipstops:"))
					traceParameters.SkipStops = arg.Substring(11).Split(';');
				else if (lcase == "/usetracesubdir")
					traceParameters.UseTraceSubdirectory = true;
				else if (lcase.StartsWith("/dumpsshkey:"))
				{
					// The file gets two lines, the DSA and then the RSA public key, each tagged
					// with "user@machine". Parsing then continues with the next argument.
					string keyFile = arg.Substring(12);
					SshKeyStore keys = SshKeyStore.Instance;
					string keyComment = Environment.UserName + "@" + Environment.MachineName;
					File.WriteAllLines(keyFile, new string[]
					{
						OpenSSHPublicKey.Format(keys.GetKey(PublicKeyType.DSA, true), keyComment),
						OpenSSHPublicKey.Format(keys.GetKey(PublicKeyType.RSA, true), keyComment)
					});
					Console.WriteLine("Dumped SSH public key to " + keyFile);
				}
				else if (lcase.StartsWith("/prjinfo:"))
				{
					string path = arg.Substring(9);
					ideInfo = XmlTools.LoadObject<IDELevelProjectInfoForDebugging>(path);
					// The file is deleted only after it loads without error, so it is read once
					// and then removed.
					File.Delete(path);
				}
				else if (lcase.StartsWith("/generatedmakefile:"))
					customLaunchInfo.GeneratedMakefile = arg.Substring(19);
				else if (lcase.StartsWith("/targetpath:"))
					customLaunchInfo.TargetPath = arg.Substring(12);
				else if (lcase.StartsWith("/cancelevent:"))
					customLaunchInfo.CancelEvent = arg.Substring(13);
				else if (lcase.StartsWith("/teamsync"))
				{
					// If the edition check fails, this returns 1 without printing anything.
					VisualGDB.MSBuild.BuildHelper.EnsureRelevantAssembliesAreLoaded(false);
					if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
						return 1;
					// 9 is the length of "/teamsync", so arg2 is either empty or ":<path>". The
					// path is applied only when the colon is present and the directory exists;
					// otherwise the existing global settings are used.
					var arg2 = arg.Substring(9);
					// The scope makes itself AppHost.ActionRunner until the end of the using
					// block. Passing false is forwarded to the settings engine as saveConfig.
					using (var oldInst = new TeamSettingsScope(false))
					{
						if (arg2.StartsWith(":") && Directory.Exists(arg2.Substring(1)))
						{
							var xpath = arg2.Substring(1);
							Console.WriteLine("Setting team settings path to " + xpath + "...");
							oldInst.TeamSettings.GlobalSettings = new TeamSettingsState() { Enabled = true, Location = xpath };
						}
						if (oldInst.TeamSettings.IsEnabled)
						{
							Console.WriteLine("Synchronizing settings with " + oldInst.TeamSettings.GlobalSettings.Location + "...");
							oldInst.TeamSettings.Reload(true, TeamSettingsEngine.EngineMode.Automatic);
						}
						else
							Console.WriteLine("Team settings not enabled. Please specify the location manually (e.g. /teamsync:\\\\server\\share)");
					}

					return 0;
				}
				else if (lcase.StartsWith("/testkconfig:"))
				{
					// The job path comes from lcase, so it is lowercased before it is loaded.
					var job = XmlTools.LoadObject<VisualGDB.LinuxKernel.KConfig.KConfigTestJob>(lcase.Substring("/testkconfig:".Length));
					job.Run();
				}
				else if (lcase == "/longselftest")
					RefactorJobRunner.RunRefactorJobs(null);
				else if (lcase.StartsWith("/longselftest:"))
					RefactorJobRunner.RunRefactorJobs(arg.Substring("/longselftest:".Length));
				else if (lcase == "/cmake")
					mode = BuildMode.RegenerateCMake;
				else if (lcase == "/resourcehdr")
					mode = BuildMode.ResourceHeader;
				else if (lcase.StartsWith("/testpatcher:"))
				{
					// The setup's directory is given to the tester. The loop runs one test per key
					// press until the first exception, which prints the innermost message and
					// returns 1.
					var path = Path.GetFullPath(arg.Substring("/testpatcher:".Length));
					var setup = XmlTools.LoadObject<VisualGDB.Backend.Embedded.FLASHPatcherTestSetup>(path);
					var tester = new FlashPatcherTester(Path.GetDirectoryName(path));
					tester.StatusMessage += new Action<string>(global::System.Console.WriteLine);
					while (true)
					{
						try
						{
							tester.RunPatcherTest(setup);
							Console.WriteLine("=== Press any key to test the next target ===");
							Console.ReadKey();
						}
						catch (Exception ex)
						{
							global::System.Console.WriteLine("*** " + Dialogs2.GetInnermostException(ex).Message + " ***");

							return 1;
						}
					}
				}
			}
			else if (lcase.EndsWith(".vgdbxbsp"))
			{
				// Package files are recognized by a case-insensitive extension and installed
				// immediately during parsing. The remaining arguments are still processed.
				PackageInstaller.InstallPackageFromTemp(arg, PackageInstaller.PackageKind.Bsp, null);
				global::System.Console.WriteLine("Installed " + arg);
			}
			else if (lcase.EndsWith(".vgdbxedp"))
			{
				PackageInstaller.InstallPackageFromTemp(arg, PackageInstaller.PackageKind.EmbeddedDebug, null);
				global::System.Console.WriteLine("Installed " + arg);
			}
			else if (lcase.EndsWith(".vgdbxefp"))
			{
				PackageInstaller.InstallPackageFromTemp(arg, PackageInstaller.PackageKind.EmbeddedFramework, null);
				global::System.Console.WriteLine("Installed " + arg);
			}
			else
				projects.Add(arg);
		}

		// Every argument that does not start with '/' is used here, including package files. The
		// first becomes the main input and the rest follow it; with none at all, args2[0] throws.
		if (speedTestUnitTests)
		{
			var parser = new DecoverParser();
			if (Diagnostics4.VerboseLogging)
				parser.d += new Action<string>(Console.WriteLine);
			var args2 = args.Where(d => !d.StartsWith("/")).ToArray();
			var rx = parser.k(args2[0], args2.Skip(1).ToArray(), DecoverParser.Options.b | DecoverParser.Options.a);
			global::System.Console.WriteLine(rx.ToString());
			return 0;
		}

		// With no explicit project, the single *.vgdbsettings file in the current directory is
		// used. Zero files, or two or more, print the usage text and return 1.
		if (projects.Count == 0)
		{
			string[] settingsFiles = Directory.GetFiles(Environment.CurrentDirectory, "*.vgdbsettings");
			if (settingsFiles.Length != 1)
			{
				// The padding is as wide as the executable name, so the continuation lines line up
				// under the first one.
				string padding = new string(' ', exeName.Length);
				Console.WriteLine("Usage: " + exeName + " [/build | /rebuild | /clean] <file.vgdbsettings>");
				Console.WriteLine("       " + padding + " <project.vcxproj> /solution:<solution.sln> /config:<config>");
				Console.WriteLine("       " + padding + " /launch <file.vgdbsettings> [/pause]");
				Console.WriteLine("       " + padding + " /prebuild | /postbuild | /msbuild | /msbuild-clean <...>");
				Console.WriteLine("       " + padding + " /runtests <file.vgdbsettings> | <file.vgdbtestcontainer>");
				Console.WriteLine("       " + padding + " /runtests <...> [/output:<file>] [/testregex:<filter>] [/attrregex:<filter>]");
				Console.WriteLine("       " + padding + " /listtests");
				Console.WriteLine("       " + padding + " /pkgmgr | /about");
				Console.WriteLine("       " + padding + " /teamsync | /teamsync:\\\\server\\share");
				Console.WriteLine("       " + padding + " <file.vgdbxbsp> | <file.vgdbxedp> | <file.vgdbxefp>");
				Console.WriteLine("");
				Console.WriteLine("Useful environment variables:");
				Console.WriteLine("       " + padding + " VISUALGDB_VERBOSE_OUTPUT=1");
				Console.WriteLine("       " + padding + " VISUALGDB_SHOW_DIAGNOSTIC_OUTPUT=1");
				return 1;
			}
			projects.Add(settingsFiles[0]);
		}

		// The runner is created for every mode but is only used in the final build branch of the
		// loop below.
		VisualGdbBuildRunner bp = new VisualGdbBuildRunner(suspendedVSPID, noInlineFunctions, null);

		if (mode == BuildMode.ResourceHeader)
		{
			// This mode needs exactly two non-switch arguments: a path and a semicolon-separated
			// list.
			if (projects.Count != 2)
				throw new System.Exception("Unexpected number of arguments for resource header generation");
			VisualGDB.MSBuild.BuildHelper.GenerateResourceHeader(projects[0], projects[1].Split(new char[] { ';' }));
			return 0;
		}

		// Projects are handled in order. The first failure returns 1, and the remaining projects
		// are skipped.
		foreach (var settingsFile in projects)
		{
			try
			{
				if (mode == BuildMode.BuildAndDebug)
				{
					System.Windows.Forms.Application.EnableVisualStyles();
					DebugRun(new ProjectSettingsFileInfo(settingsFile), ideInfo);
				}
				else if (mode == BuildMode.RunUnitTests)
				{
					if (string.IsNullOrEmpty(testOptions.OutputPath))
						Console.WriteLine("Hint: use /output:<file name> or /vsoutput:<file name> to produce a structured XML test run report.");
					UnitTestTargetInfo cinfo = null;
					// The target path is made absolute only after GetDebuggingInfo has been
					// called. The absolute form is what goes into the test target and the CMake
					// variables.
					var info = ProjectBuilder.GetDebuggingInfo(new ProjectBuilder.ProjectLaunchInfo() { SettingsFile = settingsFile, BuildSettings = customLaunchInfo });
					if (PathUtil2.IsRelative(customLaunchInfo.TargetPath))
						customLaunchInfo.TargetPath = Path.GetFullPath(customLaunchInfo.TargetPath);
					if (customLaunchInfo.TargetPath != null)
					{
						cinfo = new UnitTestTargetInfo() { RawPath = customLaunchInfo.TargetPath };
						SetCMakeExtraParameters(info, customLaunchInfo.TargetPath);
					}
					info.TracingParameters = traceParameters;
					// A .vgdbcmake project without /targetpath only prints a warning, and the
					// tests still run.
					if (settingsFile.EndsWith("vgdbcmake", StringComparison.InvariantCultureIgnoreCase) && cinfo == null)
					{
						global::System.Console.WriteLine("Warning: missing target path. Please specify it via /targetpath:<full path to the built executable>.");
					}
					RunUnitTests(settingsFile, testOptions, info, cinfo);
				}
				else if (mode == BuildMode.TraceProjectRun)
				{
					string xpath = customLaunchInfo.TargetPath;
					if (xpath != null)
						xpath = Path.GetFullPath(xpath);
					// This needs all three of /usetracesubdir, /traceconfig and /targetpath.
					// Example: with config C:\t\run.cfg and target C:\b\app.elf, the code creates
					// C:\t\run, copies app.elf into it (overwriting any older copy), defaults the
					// reports to C:\t\run\report.tracereport and C:\t\run\report.xml, deletes an
					// existing report.xml, and traces the copy.
					if (traceParameters.UseTraceSubdirectory && traceParameters.FileName != null && xpath != null)
					{
						var xdir = Path.Combine(Path.GetDirectoryName(traceParameters.FileName), Path.GetFileNameWithoutExtension(traceParameters.FileName));
						Directory.CreateDirectory(xdir);
						var newName = Path.Combine(xdir, Path.GetFileName(xpath));
						global::System.Console.WriteLine("Copying " + Path.GetFileName(xpath) + " to " + xdir + "...");
						File.Copy(xpath, newName, true);
						if (traceParameters.ReportFile == null)
							traceParameters.ReportFile = Path.Combine(xdir, "report.tracereport");
						if (traceParameters.ExportedDescription == null)
							traceParameters.ExportedDescription = Path.Combine(xdir, "report.xml");
						if (File.Exists(traceParameters.ExportedDescription))
							File.Delete(traceParameters.ExportedDescription);
						xpath = newName;
					}

					IDELevelProjectInfoForDebugging tmp = new IDELevelProjectInfoForDebugging() { TargetPath = xpath, TracingParameters = traceParameters };
					if (xpath != null)
						SetCMakeExtraParameters(tmp, xpath);
					RunTraceSession(settingsFile, tmp, traceParameters.SkipStops);
				}
				else if (mode == BuildMode.RegenerateCMake)
				{
					FrameworkFileChecks.WriteRules(null, settingsFile, true);
				}
				else if (!bp.BuildProject(Path.GetFullPath(settingsFile), mode, customLaunchInfo, null, false))
				{
					if (pauseOnLaunch)
						PauseBeforeExit();
					return 1;
				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine("Build/launch failed: {0}", ex.Message);
				if (Diagnostics4.VerboseLogging)
				{
					// With verbose logging, every exception in the inner chain is printed,
					// followed by the product version.
					for (Exception scan = ex; scan != null; scan = scan.InnerException)
					{
						System.Console.WriteLine("------------------------------");
						System.Console.WriteLine("Detailed exception info:");
						System.Console.WriteLine(scan.ToString());
					}
					System.Console.WriteLine("------------------------------");
					System.Console.WriteLine("Product version: " + Dravidor.GUI.Portable.Services.PortableGUIService.ProductVersionString);
				}

				// Debug and test runs always wait for a key on failure, whether or not /pause was
				// given.
				if (mode == BuildMode.BuildAndDebug || mode == BuildMode.RunUnitTests)
					PauseBeforeExit();

				return 1;
			}
		}
		// On success the pause happens only once, after all projects, and only with /pause.
		if (pauseOnLaunch)
			PauseBeforeExit();

		return 0;
	}

	// The WPF windows of /pkgmgr, /livewatch, /about, /intro and /qemu are opened from methods of
	// their own, so RunMain compiles without loading WPF where there is none (Mono).
	static void ShowPackageManager()
	{
		// The package catalog change is raised after ShowWindow, while the GUI scope is still
		// open.
		using (var co = new GuiWindowScope(new GuiServiceHost()))
		{
			var wnd = new VisualGDB.GUI.WPF.PackageManagerWindow(null,
				VisualGDB.Interfaces.Plugins.FixedPackageFilter.None, 0);
			co.ShowWindow(wnd);
			AppHost.RaisePackageCatalogChanged();
		}
	}

	/// <summary>
	/// The whole argument array, including "/livewatch" itself, goes to the window. RunMain returns
	/// the result directly, so later switches are never processed.
	/// </summary>
	static int ShowLiveWatch(string[] args)
	{
		using (var co = new GuiWindowScope(new GuiServiceHost()))
		{
			VisualGDB.MSBuild.BuildHelper.EnsureRelevantAssembliesAreLoaded(false);
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false))
			{
				Console.WriteLine("This feature requires the Ultimate edition of VisualGDB");
				return 1;
			}

			var wnd = new VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.Standalone.StandaloneLiveWatchWindow(AppHost.GUIService, args);
			co.ShowWindow(wnd);
			return 0;
		}
	}

	static void ShowAbout()
	{
		using (new GuiWindowScope(new GuiServiceHost()))
		{
			AboutWindowPresenter.ShowAbout();
		}
	}

	static void ShowIntro()
	{
		using (new GuiWindowScope(new GuiServiceHost()))
		{
			bool unused = false;
			d63.b(ref unused);
		}
	}

	static void ShowQemuVMList()
	{
		using (new GuiWindowScope(new GuiServiceHost()))
		{
			VisualGDB.WPF.Qemu.QemuVMListWindow.Run(AppSettingsHost.Instance.Settings, null);
		}
	}

	/// <summary>
	/// Appends SelectedCMakeTarget = path and SelectedCMakeTargetLaunchDir = its directory, so
	/// "/b/app" gives "/b". Existing entries are kept, with null treated as empty, and a second
	/// call appends the pair again. The CMake info is set only when none exists, so it never
	/// replaces existing info.
	/// </summary>
	private static void SetCMakeExtraParameters(IDELevelProjectInfoForDebugging tmp, string xpath)
	{
		if (tmp != null)
		{
			if (tmp.ExtraProjectVariables == null)
				tmp.ExtraProjectVariables = new PropertyDictionary();
			tmp.ExtraProjectVariables.Entries = tmp.ExtraProjectVariables.Entries.EnsureNotNull().Concat(new[]
			{
				new PropertyDictionary.KeyValue()
				{
					Key = "SelectedCMakeTarget",
					Value = xpath
				},
				new PropertyDictionary.KeyValue()
				{
					Key = "SelectedCMakeTargetLaunchDir",
					Value = Path.GetDirectoryName(xpath)
				}
			}).ToArray();
			if (tmp.ProjectSpecificInfo == null)
			{
				tmp.ProjectSpecificInfo = new CMakeSpecificIDEInfo()
				{
					SpecificTargetName = PathUtil2.Canonicalize(xpath),
					HasUnitTests = true
				};
			}
		}
	}

	/// <summary>
	/// Loads the project settings and builds the pool, log and launch context, then blocks until
	/// the first stop that should end the trace. It waits for pending trace data, reports
	/// tracepoint errors, and disposes everything on return.
	/// </summary>
	public static void RunTraceSession(string cprojectFile, IDELevelProjectInfoForDebugging ideInfo, string[] skipStops)
	{
		var settings = VisualGDB.VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(Path.GetFullPath(cprojectFile)));
		global::System.Console.WriteLine("Loading project...");
		using (var q = new ConnectionPool(SshSettingsStore.Default))
		using (var log = new BuildLogParser(new BuildLogSinks.ConsoleBuildLogSink(), BuildLogSinkFactory.CreateBuildLogSink(AdvancedBuildLogSinkRequestType.Launch, settings, null), null, null))
		using (var chv = new DebugLaunchContext(settings, q, new GDBSessionLaunchOptions(ideInfo), log, LaunchMode.Default, PathSegments.ContextKind.Default))
		{
			string lastStop = null;
			var stopped = new ManualResetEvent(false);

			chv.q.ApplySettings(new DebugCustomizationSettings(), false);
			chv.q.Profile.StopReceived += new ItemSelectedHandler((session, stop) =>
			{
				// Stops at the entry point and stops in a /skipstops function are resumed instead
				// of ending the trace. TryContinue runs on a new thread, so the handler returns
				// before the resume is issued.
				if (stop.Reason == GDBController.KnownStopReason.EntryPoint || (stop.Function != null && skipStops != null && skipStops.Contains(stop.Function)))
				{
					new Thread(() =>
					{
						string dummy;
						chv.q.Profile.TryContinue(out dummy);
					}).Start();
					return;
				}

				// lastStop is written before Set, so the main thread reads it only after WaitOne
				// returns.
				lastStop = stop.Function;
				stopped.Set();
			});
			chv.q.SetLogging(false);
			// There is no timeout here: if no stop ever qualifies, this call never returns.
			stopped.WaitOne();
			global::System.Console.WriteLine("Stopped in " + lastStop + ". Waiting for trace reader to process data...");

			ITraceRecording traceSession = (chv.q as ITracingDebugSession)?.Trace;
			traceSession?.WaitForPendingData();

			bool hasErrors = false;

			foreach (TracepointGroup group in (traceSession as ITraceViewingSession).Tracepoints.AllTracepoints)
			{
				var ex = group.i_2.Error;
				if (ex != null)
				{
					global::System.Console.WriteLine("*** TRACEPOINT ERROR @" + group.u + ": " + ex.Message + "***");
					hasErrors = true;
				}
			}

			if (hasErrors)
			{
				// Console.ReadKey throws InvalidOperationException when input is redirected. The
				// empty catch lets the method go on in that case.
				try
				{
					global::System.Console.WriteLine("Found tracepoint errors. Press any key to continue...");
					global::System.Console.ReadKey();
				}
				catch
				{
				}
			}

			// Waits 200 ms before the using blocks dispose the context, the pool and the log.
			Thread.Sleep(200);
		}
	}

	/// <summary>
	/// Discovers the tests, optionally lists or filters them, then reads result packets from the
	/// running session until the stream ends. Results go to the console and, with an output path,
	/// into a report that is saved at the end.
	/// </summary>
	static void RunUnitTests(string settingsFile, TestFilterOptions options, IDELevelProjectInfoForDebugging ideInfo, UnitTestTargetInfo customTargetInfo)
	{
		using (var log = new BuildLogParser(new BuildLogSinks.ConsoleBuildLogSink(), BuildLogContext.Default, null, null))
		using (var session = TestContainer.CreateForTestContainer(settingsFile, log, ideInfo, customTargetInfo))
		{
			// A null session is treated the same way as zero discovered tests.
			List<CallFrame> tests = session?.DiscoverTests();
			if (tests == null || tests.Count == 0)
			{
				global::System.Console.WriteLine("No tests discovered");
				return;
			}

			if (options.ListOnly)
			{
				global::System.Console.WriteLine("Discovered the following tests:");
				foreach (var t in tests)
					global::System.Console.WriteLine(t.TestID);
				return;
			}

			// A test runs only if it passes both filters; a filter whose pattern is null lets
			// every test through.
			if (options.TestNamePattern != null || options.AttributePattern != null)
				session.SelectTestsForExecution(new TestContainer.FrameFilter(file =>
				{
					bool result = true;
					// With no name pattern, "?." yields null and "== false" is false, so the name
					// check passes.
					if (options.TestNamePattern?.IsMatch(file.TestID) == false)
						result = false;
					// At least one attribute must match the pattern. A test whose Attributes is
					// null fails this check.
					if (options.AttributePattern != null && file.Attributes?.FirstOrDefault(options.AttributePattern.IsMatch) == null)
						result = false;

					if (Diagnostics4.VerboseLogging)
						global::System.Console.WriteLine(file.TestID + " " + (result ? "matches" : "doesn't match") + string.Format(" {0}/{1}", options.TestNamePattern, options.AttributePattern));

					return result;
				}));

			global::System.Console.WriteLine(string.Format("Discovered {0} tests. Starting a test session...", tests.Count));

			CallFrame info = default(CallFrame);
			// Before any test starts the outcome is Failed. A start packet resets it to Succeeded.
			VisualGDB.TestEngine.TestReportingProtocolReader.TestOutcome bestOutcome = VisualGDB.TestEngine.TestReportingProtocolReader.TestOutcome.Failed;
			VisualGDB.TestRunReport report = null;
			if (options.OutputPath != null)
				report = new VisualGDB.TestRunReport() { Name = global::System.IO.Path.GetFileNameWithoutExtension(settingsFile) };

			// The loop ends when ReadPacket returns null. Packets are applied to whichever test
			// last reported a start.
			using (var stream = session.OpenStreamingPipe(log))
			{
				var reader = new VisualGDB.TestEngine.TestReportingProtocolReader();
				VisualGDB.TestRunReport.TestRun testReport = null;
				while (true)
				{
					var packet = reader.ReadPacket(stream);
					if (packet == null)
						break;

					if (packet is VisualGDB.TestEngine.TestReportingProtocolReader.TestStartingPacket started)
					{
						// A test matches by ID and reference address, or by name. CallFrame is a
						// struct, so when nothing matches the default value comes back and its
						// TestID is null.
						var test = tests.FirstOrDefault(t => t.Matches(started.TestID, started.ReferenceAddress) || t.TestID == started.TestName);
						if (test.TestID == null)
							throw new Exception(string.Format("Unexpected test reported (ID={0:x}, Name{1}, RefAddr={2:x})", started.TestID, started.TestName, started.ReferenceAddress.GetValueOrDefault()));
						global::System.Console.WriteLine("Starting test " + test.Name + "...");
						if (report != null)
							testReport = new VisualGDB.TestRunReport.TestRun()
							{
								TestID = test.TestID,
								TestName = test.Name,
								TestLocation = string.Format("{0}:{1}", test.FilePath, test.LineNumber)
							};
						// info keeps the current test so the end packet can print its name.
						info = test;
						bestOutcome = VisualGDB.TestEngine.TestReportingProtocolReader.TestOutcome.Succeeded;
					}
					else if (packet is VisualGDB.TestEngine.TestReportingProtocolReader.TestMessagePacket msg)
					{
						VisualGDB.TestEngine.TestReportingProtocolReader.TestOutcome curr;
						switch (msg.Severity)
						{
							case VisualGDB.TestEngine.TestReportingProtocolReader.TestMessageSeverity.tmsSuccess: curr = VisualGDB.TestEngine.TestReportingProtocolReader.TestOutcome.Succeeded; break;
							case VisualGDB.TestEngine.TestReportingProtocolReader.TestMessageSeverity.tmsWarning: curr = VisualGDB.TestEngine.TestReportingProtocolReader.TestOutcome.SuccededWithWarnings; break;
							default: curr = VisualGDB.TestEngine.TestReportingProtocolReader.TestOutcome.Failed; break;
						}

						// A message changes the outcome only if its own outcome compares greater
						// in the enum's order.
						if (curr > bestOutcome)
							bestOutcome = curr;

						global::System.Console.WriteLine(msg.Message);
						if (testReport != null)
							testReport.Output.Add(msg.Message);
					}
					else if (packet is VisualGDB.TestEngine.TestReportingProtocolReader.TestFailedPacket failed)
					{
						global::System.Console.WriteLine("Test failure:");
						foreach (var o in failed.Objects)
							global::System.Console.WriteLine(o.ToString());
						if (testReport != null)
							testReport.Details.AddRange(failed.Objects);
						// A failure packet sets Failed regardless of that order.
						bestOutcome = VisualGDB.TestEngine.TestReportingProtocolReader.TestOutcome.Failed;
					}
					else if (packet is VisualGDB.TestEngine.TestReportingProtocolReader.TestEndedPacket)
					{
						global::System.Console.WriteLine(string.Format("{0} - {1}", info.Name, bestOutcome));
						if (testReport != null)
						{
							testReport.Outcome = bestOutcome;
							// Duration is stored in whole milliseconds, measured from the entry's
							// StartTime.
							testReport.Duration = (int)(DateTime.Now - testReport.StartTime).TotalMilliseconds;
							report.TestRuns.Add(testReport);
							testReport = null;
						}
					}
				}

				// A test that started but got no end packet before the stream closed is still
				// recorded, with its outcome so far.
				if (testReport != null)
				{
					testReport.Outcome = bestOutcome;
					testReport.Duration = (int)(DateTime.Now - testReport.StartTime).TotalMilliseconds;
					report.TestRuns.Add(testReport);
					testReport = null;
				}

				if (report != null)
				{
					report.AttachExtraTestInformation(tests);
					// The console target serializes the report as XML; the Visual Studio target
					// converts it to MSTest format first.
					if (options.OutputTarget == OutputMode.Console)
						XmlTools.SaveObject(report, options.OutputPath);
					else report.ToMSTestReport().Save(options.OutputPath);
				}

				// Both calls run inside the pipe's using block, so they happen before the pipe is
				// disposed.
				session.BuildCoverageReport();
				session.StopIfRunning();
			}

			global::System.Console.WriteLine("Finished running tests.");
		}
	}

	static void DebugRun(ProjectSettingsFileInfo ideSettings, IDELevelProjectInfoForDebugging ideInfo)
	{
		// Builds the same pool, log and launch context chain as RunTraceSession and hands control
		// to the context. All three are disposed when that call returns.
		var settings = VisualGDB.VisualGDBProjectSettings2.Load(ideSettings);

		using (var q = new ConnectionPool(SshSettingsStore.Default))
		using (var log = new BuildLogParser(new BuildLogSinks.ConsoleBuildLogSink(), BuildLogSinkFactory.CreateBuildLogSink(AdvancedBuildLogSinkRequestType.Launch, settings, null), null, null))
		using (var chv = new DebugLaunchContext(settings, q, new GDBSessionLaunchOptions(ideInfo), log, LaunchMode.Default, PathSegments.ContextKind.Default))
		{
			chv.d1(null);
		}
	}

	private static void PauseBeforeExit()
	{
		global::System.Console.WriteLine("Press any key...\n");
		Console.ReadKey();
	}

	/// <summary>
	/// Writes each message as a console line. OnFinished and Dispose do nothing.
	/// </summary>
	private class ConsoleOutputSink : ILineSink, IDisposable
	{
		public void OnFinished()
		{
		}

		public void Dispose()
		{
		}

		public void WriteMessage(string message)
		{
			Console.WriteLine(message);
		}
	}

	/// <summary>
	/// The constructor makes this object the global AppHost.ActionRunner, and Dispose restores the
	/// previous runner and disposes the engine. It must be disposed, and nested scopes disposed in
	/// reverse order, or the global runner stays wrong.
	/// </summary>
	public class TeamSettingsScope : AppHost.ConsoleActionRunner, IDisposable
	{
		readonly ProjectWizardComponent oldInstance;
		readonly TeamSettingsEngine config;

		public override TeamSettingsEngine TeamSettings => config;

		public TeamSettingsScope(bool saveConfig = true)
			: base(new ConsoleOutputSink(), null)
		{
			config = new TeamSettingsEngine(saveConfig, new ConsoleOutputSink());
			// The previous runner is saved before it is replaced, so Dispose can put it back.
			oldInstance = AppHost.ActionRunner;
			AppHost.ActionRunner = this;
		}

		public void Dispose()
		{
			AppHost.ActionRunner = oldInstance;
			TeamSettings.Dispose();
		}
	}

	/// <summary>
	/// As a struct, this is copied when passed to RunUnitTests. The parse loop sets fields on
	/// RunMain's own local copy. OutputTarget defaults to Console.
	/// </summary>
	private struct TestFilterOptions
	{
		public Regex TestNamePattern;
		public Regex AttributePattern;
		public bool ListOnly;
		public string OutputPath;
		public OutputMode OutputTarget;
	}

	/// <summary>
	/// Picks the saved report format: Console writes the XML serialization, and VisualStudio writes
	/// the MSTest form.
	/// </summary>
	private enum OutputMode
	{
		Console = 0,
		VisualStudio = 1,
	}
}
