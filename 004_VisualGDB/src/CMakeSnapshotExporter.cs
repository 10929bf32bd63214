/*
 * Builds a project snapshot for each SDK source entry by running an external configure command and
 * reading CMake's File API reply. Each entry is copied into its own folder under the output root,
 * CMake is asked for cache, cmake-files and code-model replies, and only a run that exits with 0
 * is turned into ProjectSnapshot.xml; a failing entry is skipped and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BSPEngine;
using Dravidor.ProjectSystems.CMake.Session;
using VisualGDB.Integration.RaspberryPi.Project;

public class CMakeSnapshotExporter
{
	/// <summary>
	/// Reads args[1] as the SDK directory, args[2] as the output root, args[3] as the configure
	/// command and args[4] as the toolchain directory.
	/// </summary>
	public static int ExportSnapshots(string[] args)
	{
		string sdkDir = args[1];
		SourceEntry[] entries = ConfigEnumerator.Enumerate(args[1]);
		string toolchainDir = args[4];
		CppEngine.ClangEngineTuningInfo tuningInfo = CppEngine.ClangEngineTuningInfo.Load(null);
		CppProjectEngine.Settings.CFLAGSFilters flagFilter = new CppProjectEngine.Settings.CFLAGSFilters(tuningInfo.RelevantCFLAGS, tuningInfo.RelevantCFLAGSWithArg, tuningInfo.RelevantCFLAGPrefixes, tuningInfo.LanguageStandardSubstitutions, tuningInfo);
		int number = 0;

		foreach (SourceEntry entry in entries)
		{
			// The counter is zero-based: the first of 5 entries prints "(0/5)".
			Console.WriteLine(string.Format("{0} ({1}/{2})", entry.Name, number++, entries.Length));
			string projectDir = Path.Combine(args[2], entry.Name);
			Directory.CreateDirectory(projectDir);
			CMakeConfigurator.CopyWithRenaming(PicoSDKRules.Instance, entry.Path, projectDir, sdkDir, Path.GetFileName(entry.Path));

			string queryDir = Path.Combine(projectDir, "build\\.cmake\\api\\v1\\query");
			Directory.CreateDirectory(queryDir);
			// An empty file in the query folder asks CMake's File API to write that object kind
			// into the reply folder on the next configure.
			File.WriteAllText(Path.Combine(queryDir, "cache-v2"), "");
			File.WriteAllText(Path.Combine(queryDir, "cmakeFiles-v1"), "");
			File.WriteAllText(Path.Combine(queryDir, "codemodel-v2"), "");

			// Output and errors go to config.log in the project folder, and the SDK and toolchain
			// paths reach the command as environment variables.
			var startInfo = new ProcessStartInfo("cmd", "/c " + args[3] + " > config.log 2>&1")
			{
				WorkingDirectory = projectDir,
				UseShellExecute = false,
				EnvironmentVariables = { ["PICOSDK_ROOT"] = args[1], ["TOOLCHAIN_DIR"] = toolchainDir }
			};
			Process process = Process.Start(startInfo);
			process.WaitForExit();
			int exitCode = process.ExitCode;
			process.Dispose();

			if (exitCode == 0)
			{
				string replyDir = Path.Combine(Path.GetDirectoryName(queryDir), "reply");
				// Names sort descending, so indexFiles[0] is the last by name, the newest for
				// CMake's timestamped index names; a successful run must leave at least one.
				string[] indexFiles = Directory.GetFiles(replyDir)
					.Where(f => Path.GetFileName(f).StartsWith("index-", StringComparison.InvariantCultureIgnoreCase))
					.OrderByDescending(f => f)
					.ToArray();

				CMakeFileAPIModel.Index index;
				var codeModel = CMakeReplyLoader.LoadReply(replyDir, indexFiles[0], out index).ToExtendedCodeModel(default(CodeModelExtensionOptions));
				var codeModelEntries = CodeModelBuilder.BuildEntries(codeModel, flagFilter)
					.Select(kv => new KeyValuePair<string, CodeModelEntry>(kv.Key, (CodeModelEntry)kv.Value));

				// Joins the given paths with spaces, expands them for the toolchain and splits the
				// result at semicolons.
				var snapshot = ProjectSnapshotBuilder.CreateProjectSnapshot(codeModelEntries, paths => CompilerSpecsProvider.ExpandFlagSet(toolchainDir, string.Join(" ", paths)).Split(new char[] { ';' }));
				XmlTools.SaveObject(snapshot, Path.Combine(projectDir, "ProjectSnapshot.xml"), new Type[0]);
			}
		}

		return 0;
	}
}
