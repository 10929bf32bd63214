/*
 * Runs a derived task's list of tool invocations, either directly or by writing rules to a remote
 * Make or Ninja file. Each SimpleToolInvocation stores its arguments in a response file, and that
 * file is compared with the current arguments to decide whether the output must be rebuilt.
 * DoExecuteOrThrow takes the invocations from BuildInvocations and picks one path. If
 * RemoteBuildMakefile is empty, RunToolLocally runs the out-of-date tools, then records timestamps
 * in the fast dependency database. Otherwise SaveInvocationsToRemoteMakefile appends the rules and
 * runs nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using FenteRel;
using ZalmeZa.Building;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	/// <summary>
	/// RunToolLocally calls this only after the tool has returned 0, so exitCode is 0 whenever it
	/// runs.
	/// </summary>
	public delegate void ToolFinalizer(int exitCode);

	public abstract class VisualGDBSimpleTask : VisualGDBTask
	{
		/// <summary>
		/// One run of the tool: its arguments, the output file, the response file that holds the
		/// arguments, and the files the output depends on.
		/// </summary>
		protected struct SimpleToolInvocation
		{
			public readonly string Args;
			public readonly string Output;
			public readonly string ResponseFile;
			/// <summary>
			/// The text written before the response file path on the command line. A value of "-"
			/// makes GetToolArgs pass the arguments inline instead.
			/// </summary>
			private readonly string _ResponseFilePrefix;
			public readonly string[] Dependencies;
			public CustomStep CustomStep;
			public readonly bool SuppressRSPFiles;
			public string[] MessagesWhenDone;
			/// <summary>
			/// When set, RunToolLocally runs this executable instead of the task's tool.
			/// </summary>
			public string ToolOverride;
			public string NonRSPArguments, PreRSPArguments;
			/// <summary>
			/// Called after the tool succeeds locally and before the CustomStep runs.
			/// </summary>
			public ToolFinalizer Finalizer;
			
			public SimpleToolInvocation(string args, string output, string responseFile, IEnumerable<string> dependencies, string responseFilePrefix = "@", bool suppressRSPFiles = false)
			{
				_ResponseFilePrefix = responseFilePrefix;
				CustomStep = null;
				SuppressRSPFiles = suppressRSPFiles;
				Args = args;
				NonRSPArguments = null;
				PreRSPArguments = null;
				// Paths are stored with forward slashes, so the same strings work in Make and
				// Ninja rules.
				Output = output.Replace('\\', '/');
				ResponseFile = responseFile.Replace('\\', '/');
				Dependencies = dependencies.Select(d => d.Replace('\\', '/')).ToArray();
				MessagesWhenDone = null;
				ToolOverride = null;
				Finalizer = null;
			}

			/// <summary>
			/// Adds NonRSPArguments after the response-file part with one space before it, or adds
			/// nothing. For example, "-v" gives " -v".
			/// </summary>
			public string PostRSPSuffix
			{
				get
				{
					string res = "";
					if (!string.IsNullOrEmpty(NonRSPArguments))
						res = " " + NonRSPArguments;
					return res;
				}
			}
			/// <summary>
			/// Adds PreRSPArguments before the response-file part with one space after it, or adds
			/// nothing.
			/// </summary>
			public string PreRSPPrefix
			{
				get
				{
					string res = "";
					if (!string.IsNullOrEmpty(PreRSPArguments))
						res = PreRSPArguments + " ";
					return res;
				}
			}

			/// <summary>
			/// Returns null when the output is up to date. Otherwise it returns a reason: a missing
			/// file, "changed flags" when the stored response file no longer matches Args, or the
			/// path of the first dependency newer than the output. The checks run in that order, so
			/// a missing output is reported before changed flags.
			/// </summary>
			public string GetOutOfDateStatus()
			{
				if (!File.Exists(Output))
					return "missing " + Output;
				if (!File.Exists(ResponseFile))
					return "missing " + ResponseFile;
				if (File.ReadAllText(ResponseFile) != Args)
					return "changed flags";

				var outputTimestamp = File.GetLastWriteTime(Output);

				foreach (var dep in Dependencies)
				{
					if (!File.Exists(dep))
						return "missing " + dep;
					if (File.GetLastWriteTime(dep) > outputTimestamp)
						return dep;
				}
				return null;
			}

			public override string ToString()
			{
				return base.ToString();
			}

			/// <summary>
			/// Adds the output and each dependency to the database as full paths with their write
			/// times. Any missing file marks the database invalid, but the remaining dependencies
			/// are still recorded.
			/// </summary>
			public void UpdateDependencyDatabase(FastDependencyDatabase database, TimestampCache cache)
			{
				if (!File.Exists(Output) || !File.Exists(ResponseFile))
				{
					database.MarkInvalid();
					return;
				}
				DateTime outputTimestamp = File.GetLastWriteTime(Output);

				database.AddRecord(Path.GetFullPath(Output), outputTimestamp);
				foreach (var dep in Dependencies)
				{
					if (!File.Exists(dep))
					{
						database.MarkInvalid();
						continue;
					}
					database.AddRecord(Path.GetFullPath(dep), File.GetLastWriteTime(dep));
				}
			}

			/// <summary>
			/// Builds the command-line arguments. Empty or blank Args give only the prefix and
			/// suffix. For example, with prefix "@" and ResponseFile "obj/my app.rsp", the result
			/// is @"obj/my app.rsp", quoted because of the space. A prefix of "-", or either bypass
			/// flag, puts the trimmed Args inline with spaces around them.
			/// </summary>
			internal string GetToolArgs(bool alwaysPutQuotes = false, bool bypassResponseFile = false)
			{
				string rsp = "";
				if (!string.IsNullOrEmpty(Args?.Trim()))
				{
					if(_ResponseFilePrefix == "-" || bypassResponseFile || SuppressRSPFiles)
						rsp = " " + Args.Trim() + " ";
					else if (alwaysPutQuotes || ResponseFile.Contains(" "))
						rsp = _ResponseFilePrefix + "\"" + ResponseFile + "\"";
					else
						rsp = _ResponseFilePrefix + ResponseFile;
				}
				return PreRSPPrefix + rsp + PostRSPSuffix;
			}
		}

		protected abstract SimpleToolInvocation[] BuildInvocations();

		protected override FastDependencyDatabase.DependencyRecordSource DependencyRecordType
		{
			get
			{
				return FastDependencyDatabase.DependencyRecordSource.CustomTool;
			}
		}

		protected override void DoExecuteOrThrow(string tool)
		{
			var invocations = BuildInvocations();
			// An empty RemoteBuildMakefile means build here and now. Otherwise the rules are only
			// written out for a remote build.
			if (string.IsNullOrEmpty(RemoteBuildMakefile))
			{
				RunToolLocally(tool, invocations);
				// The script is opened for appending, so each task adds its own commands. Each
				// command ends in "|| exit 1" so the script stops at the first tool that fails.
				if (!string.IsNullOrEmpty(LocalBuildScript))
					using (StreamWriter sw = new StreamWriter(LocalBuildScript, true))
					{
						foreach (var inv in invocations)
						{
							var pre = GetPreInvocationMessage(inv);
							if(!string.IsNullOrEmpty(pre))
								sw.WriteLine("echo " + pre);
							sw.WriteLine(QuoteIfNeeded(tool) + " " + inv.GetToolArgs() + " || exit 1");
						}
					}
			}
			else
				SaveInvocationsToRemoteMakefile(invocations, RemoteBuildMakefile, tool);
		}

		private void SaveInvocationsToRemoteMakefile(SimpleToolInvocation[] invocations, string makefile, string tool)
		{
			// The makefile is appended to and uses "\n" line endings, which Make and Ninja on the
			// remote machine expect.
			using (StreamWriter sw = new StreamWriter(makefile, true) { NewLine = "\n" })
			{
				sw.WriteLine();
				List<string> prepareTargets = new List<string>();
				List<string> finalTargets = new List<string>();

				RemoteBuildToolType toolType = ParsedRemoteToolType;
				// For Make, each invocation gets an UpdateRSP target. The target writes the
				// arguments to "<rsp>-new" and copies that over the response file only when cmp
				// finds a difference. The response file's timestamp therefore changes only when
				// the flags change, and so the output rule depends on it.
				if (toolType == RemoteBuildToolType.Make)
				{
					foreach (var inv in invocations)
					{
						string target = "UpdateRSP/" + inv.ResponseFile;
						sw.WriteLine(target + ":");
						var dir = Path.GetDirectoryName(inv.Output).Replace('\\', '/');
						sw.WriteLine("\t$(_V)mkdir -p \"" + dir + "\"");
						sw.WriteLine("\t$(_V)echo \"" + EscapeEchoArgument(inv.Args) + "\" > " + inv.ResponseFile + "-new");
						sw.WriteLine("\t$(_V)cmp -s " + inv.ResponseFile + "-new " + inv.ResponseFile + " || cp " + inv.ResponseFile + "-new " + inv.ResponseFile);
						sw.WriteLine();
						prepareTargets.Add(target);
					}
				}
				foreach (var inv in invocations)
				{
					if (toolType == RemoteBuildToolType.Make)
					{
						// The Make rule returns its output path, which is collected into
						// FINAL_TARGETS.
						finalTargets.Add(WriteMakeRulesForTool(tool, sw, inv));
					}
					else
						WriteNinjaRulesForTool(tool, sw, inv);
					sw.WriteLine();
				}

				if (toolType == RemoteBuildToolType.Make)
				{
					// Both lists use += so that rules from several tasks in the same makefile
					// build up together.
					sw.WriteLine("PREPARE_TARGETS += " + string.Join(" ", prepareTargets.ToArray()));
					sw.WriteLine("FINAL_TARGETS += " + string.Join(" ", finalTargets.ToArray()));
				}
				sw.WriteLine();
			}
		}

		private string WriteMakeRulesForTool(string tool, StreamWriter sw, SimpleToolInvocation inv)
		{

			string output = inv.Output.Replace('\\', '/');

			// The output depends on the response file as well as the inputs, so changed flags
			// trigger a rebuild.
			sw.WriteLine(output + ": " + inv.ResponseFile + " " + string.Join(" ", inv.Dependencies.Select(d => d.Replace('\\', '/')).ToArray()));
			var pre = GetPreInvocationMessage(inv);
			if (!string.IsNullOrEmpty(pre))
				sw.WriteLine("\t@echo \"" + EscapeEchoArgument(pre) + "\"");
			sw.WriteLine("\t$(_V)" + tool + " " + inv.GetToolArgs());
			if (inv.CustomStep?.Executable != null)
			{
				string cmd = "\t$(_V)" + inv.CustomStep.Executable + " " + inv.CustomStep.Arguments;
				if (inv.CustomStep.DeleteObjectFileOnFailure)
					cmd += " || rm \"" + inv.Output + "\"";
				sw.WriteLine(cmd);
			}
			if (inv.MessagesWhenDone != null)
				foreach (var msg in inv.MessagesWhenDone)
					sw.WriteLine("\t@echo \"" + EscapeEchoArgument(msg) + "\"");
			// The output path is returned so the caller can add it to FINAL_TARGETS.
			return output;

		}

		private void WriteNinjaRulesForTool(string tool, StreamWriter sw, SimpleToolInvocation inv)
		{
			List<string> commands = new List<string>();
			// Ninja gets the arguments inline (bypassResponseFile), so no response file is written
			// or listed as an input for this rule.
			commands.Add(tool + " " + inv.GetToolArgs(false, true));
			if (inv.CustomStep?.Executable != null)
			{
				string cmd = inv.CustomStep.Executable + " " + inv.CustomStep.Arguments;
				if (inv.CustomStep.DeleteObjectFileOnFailure)
					cmd += " || rm \"" + inv.Output + "\"";
				// The custom command is put in parentheses so its "|| rm" fallback stays together
				// as one command.
				commands.Add("(" + cmd + ")");
			}
			
			var instance = new NinjaFileWriter.NinjaRuleInstance(inv.Output, null)
			{
				Commands = commands,
				Inputs = inv.Dependencies.Select(d => d.Replace('\\', '/')),
				Description = GetPreInvocationMessage(inv)
			};
			instance.OutputToFile(sw, true);
		}

		private void RunToolLocally(string tool, SimpleToolInvocation[] invocations)
		{
			foreach (var inv in invocations)
			{
				if (inv.ResponseFile == null)
					throw new Exception("Cannot determine the link response file path");

				// Up-to-date invocations are skipped entirely: their tool, finalizer and custom
				// step do not run.
				var outOfDateStatus = inv.GetOutOfDateStatus();
				if (outOfDateStatus != null)
				{
					OnOutputOutOfDate(inv, outOfDateStatus);
					var directory = Path.GetDirectoryName(inv.ResponseFile);
					// An output in the project directory itself has an empty folder, which must not be
					// passed to CreateDirectory.
					if(directory != "" && !Directory.Exists(directory))
						Directory.CreateDirectory(directory);
					// The response file is written before the tool runs. The tool can then read it
					// through the @ argument, and later runs compare against it to detect changed
					// flags.
					File.WriteAllText(inv.ResponseFile, inv.Args);
					// The log shows the arguments inline rather than as the response file
					// reference.
					LogToolCommand((inv.ToolOverride ?? tool) + " " + inv.PreRSPPrefix + inv.Args + inv.PostRSPSuffix);
					var pre = GetPreInvocationMessage(inv);
					if (!string.IsNullOrEmpty(pre))
						OutputSyntheticMessage(pre, MessageImportance.High, OutputLineType.Info);
					int result = ExecuteTool(inv.ToolOverride ?? tool, null, inv.GetToolArgs());
					if (result != 0)
						throw new ToolFailedException("Build failed: " + ToolName + " exited with code " + result);
					if (inv.MessagesWhenDone != null)
						foreach (var msg in inv.MessagesWhenDone)
							OutputSyntheticMessage(msg, MessageImportance.High, OutputLineType.Info);

					inv.Finalizer?.Invoke(result);
					if (inv.CustomStep?.Executable != null)
					{
						// Only a failure to start the custom step is wrapped here. A nonzero exit
						// code is handled below.
						try
						{
							result = ExecuteTool(inv.CustomStep.Executable, null, inv.CustomStep.Arguments);
						}
						catch (Exception ex)
						{
							throw new Exception("Failed to start " + inv.CustomStep.Executable + ": " + ex.Message + ".");
						}
						if (result != 0)
						{
							// Removing the output makes the next build see it as missing and run
							// the tool again.
							if(inv.CustomStep.DeleteObjectFileOnFailure && File.Exists(inv.Output))
								File.Delete(inv.Output);
							throw new ToolFailedException("Build failed: custom tool (" + inv.CustomStep.Executable + ") exited with code " + result);
						}
					}
				}
			}

			// Timestamps are recorded only after every invocation has succeeded, because any
			// failure above throws first. A failure while recording is logged at low importance
			// and does not fail the build.
			if (DependencyDatabase != null)
			{
				var cache = new TimestampCache(_BuildHelper);
				foreach (var inv in invocations)
					try
					{
						inv.UpdateDependencyDatabase(DependencyDatabase, cache);
					}
					catch (Exception ex)
					{
						OutputSyntheticMessage("Failed to update fast dependency check database: " + ex.Message, MessageImportance.Low, OutputLineType.Info);
					}

			}
		}

		/// <summary>
		/// Derived tasks override this to return a progress line. It is used for console output,
		/// script echo lines, Make echo lines and the Ninja description.
		/// </summary>
		protected virtual string GetPreInvocationMessage(SimpleToolInvocation inv)
		{
			return null;
		}

		/// <summary>
		/// Derived tasks override this to react to an out-of-date output. It is called with the
		/// reason from GetOutOfDateStatus.
		/// </summary>
		protected virtual void OnOutputOutOfDate(SimpleToolInvocation inv, string status)
		{
		}
	}
}
