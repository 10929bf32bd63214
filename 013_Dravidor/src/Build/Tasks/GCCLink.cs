/*
 * Builds the linker command line for GNU-style and vendor toolchains and returns it as one
 * invocation, or two for CXSTM8. ToolName picks the driver executable, and DoExecuteOrThrow may
 * point it at the legacy ARMCC linker. BuildInvocations takes the project-wide link settings from
 * the first Sources item, whose OutputFile metadata it rewrites before parsing switches. It then
 * adds object files, linker scripts, RPATH entries and the libraries exported by referenced
 * projects. For CXSTM8 the objects go into a separate input list file, and a second invocation
 * converts the intermediate output to ELF.
 */
using Microsoft.Build.Framework;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Utilities;
using System.Text;
using ZalmeZa.Building;
using FenteRel;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	public class GCCLink : VisualGDBSimpleTask
	{
		protected override string ToolName
		{
			get
			{
				// For remote builds with an environment file, the literal ${CC} or ${CXX}
				// placeholder is returned instead of a concrete executable name; "COnly" selects
				// the C driver in both remote branches.
				if (!string.IsNullOrEmpty(RemoteBuildMakefile))
				{
					if (!string.IsNullOrEmpty(GNUToolchainEnvironmentFile))
						return RemoteGCCAvailability == "COnly" ? "${CC}" : "${CXX}";
					else
        				return RemoteGCCAvailability == "COnly" ? ToolchainPrefix + CC : ToolchainPrefix + CXX;
				}

				// Locally, the C++ driver is preferred when it exists in ToolPath. For example,
				// prefix "arm-none-eabi-" with CXX "g++" checks ToolPath/arm-none-eabi-g++, and if
				// that file is absent the C driver is used.
				var cc = ToolchainPrefix + CXX;
				if (File.Exists(Path.Combine(ToolPath, cc)))
					return cc;
				else
					return ToolchainPrefix + CC;
			}
		}

		[Required]
		public string CC { get; set; }
		[Required]
		public string CXX { get; set; }
		public string RemoteGCCAvailability { get; set; }
		[Required]
		public ITaskItem[] Sources { get; set; }
		[Required]
		public ITaskItem[] ImplicitLinkerScripts { get; set; }
		public string[] RPATH { get; set; }
		public string ExplicitSysroot { get; set; }
		public string GNUToolchainEnvironmentFile { get; set; }
		public ITaskItem[] ReferencedProjectOutputs { get; set; }

		
		protected override FastDependencyDatabase.DependencyRecordSource DependencyRecordType => FastDependencyDatabase.DependencyRecordSource.Linker;

		/// <summary>
		/// Items without DefiningProjectDir are skipped. Distinct keeps the first occurrence of
		/// each flag, so two references that both export library "m" yield a single -lm. Splitting
		/// an empty metadata value yields one empty entry, which the libName check drops.
		/// </summary>
		string BuildFlagsFromProjectReferences()
		{
			if (ReferencedProjectOutputs == null || ReferencedProjectOutputs.Length == 0)
				return "";

			var flags = new List<string>();
			foreach(var item in ReferencedProjectOutputs)
			{
				var projectDir = item.GetMetadata("DefiningProjectDir");

				if (!string.IsNullOrEmpty(projectDir))
				{
					string relativePath = GetRelativeFilePath(Environment.CurrentDirectory, projectDir);

					foreach (var input in (item.GetMetadata("ExportedLinkerInputs") ?? "").Split(';'))
						AddOptionFromRelativePath(flags, relativePath, projectDir, input, "");

					foreach (var searchPath in (item.GetMetadata("ExportedLibraryDirectories") ?? "").Split(';'))
						AddOptionFromRelativePath(flags, relativePath, projectDir, searchPath, "-L");

					foreach (var libName in (item.GetMetadata("ExportedLibraryNames") ?? "").Split(';'))
						if (!string.IsNullOrEmpty(libName))
							flags.Add("-l" + libName);
				}
			}

			return string.Join(" ", flags.Distinct().ToArray());
		}

		public string InputListFile { get; set; }

		/// <summary>
		/// Both Keil subtypes count as ARMCC here, so the map-file, RSP and legacy-linker handling
		/// treat them alike.
		/// </summary>
		private bool IsARMCC
		{
			get
			{
				switch (ToolchainSubtype)
				{
					case VisualGDBTask.KnownToolchainSubtype.ARMCC:
					case VisualGDBTask.KnownToolchainSubtype.ARMClang:
						return true;
					default:
						return false;
				}
			}
		}

		/// <summary>
		/// Maps the toolchain to the GCCCompile subtype, which chooses the response-file prefix and
		/// the CXSTM8-only branches below.
		/// </summary>
		private GCCCompile.ToolSubtype ToolSubtype
		{
			get
			{
				switch(ToolchainSubtype)
				{
					case VisualGDBTask.KnownToolchainSubtype.ARMCC:
					case VisualGDBTask.KnownToolchainSubtype.ARMClang:
						return GCCCompile.ToolSubtype.KeilOther;
					case VisualGDBTask.KnownToolchainSubtype.IAR:
						return GCCCompile.ToolSubtype.IAR;
					case VisualGDBTask.KnownToolchainSubtype.CXSTM8:
						return GCCCompile.ToolSubtype.CXSTM8;
					default:
						return GCCCompile.ToolSubtype.GNU;
				}
			}
		}

		/// <summary>
		/// Only the first source item's UseLegacyLinker flag matters, compared case-insensitively.
		/// For example, tool C:\K\ARM\ARMCLANG\bin\armlink.exe becomes
		/// C:\K\ARM\ARMCC\bin\armlink.exe, because two levels up and then ARMCC\bin are appended to
		/// the tool's directory.
		/// </summary>
		protected override void DoExecuteOrThrow(string tool)
		{
			if (Sources.Length == 0)
				throw new Exception("The project contains no source files. Please add new sources via Solution Explorer.");

			if (IsARMCC)
			{
				if(Sources[0].GetMetadata("UseLegacyLinker")?.ToLower() == "true")
					tool = Path.Combine(Path.GetFullPath(Path.GetDirectoryName(tool) + "\\..\\..\\ARMCC\\bin"), Path.GetFileName(tool));
			}
			base.DoExecuteOrThrow(tool);
		}

		[Output]
		public string EffectiveLinkerScript
		{
			get; private set;
		}

		public bool UseFullPathsForExternalSources { get; set; } = true;	//We should NEVER try to convert library paths to relative paths due to risk of collisions

		protected override SimpleToolInvocation[] BuildInvocations()
		{
			if (IsARMCC)
				ExtraSettingsContainers = null;	//ARMCC fails if passed custom arguments in RSP files.

			if (Sources.Length < 1)
				return new SimpleToolInvocation[0];

			var additionalInputs = Sources[0].GetMetadata("AdditionalLinkerInputs");

			// Linker groups are only emitted for plain GCC, even if other toolchains set
			// UseLinkerGroups.
			bool useLinkerGroups = (ToolchainSubtype == VisualGDBTask.KnownToolchainSubtype.GCC) && IsMetadataTrue(Sources[0], "UseLinkerGroups");

			var output = Sources[0].GetMetadata("OutputFile");
			string finalOutput = null;
			if (string.IsNullOrEmpty(output))
				throw new Exception("Linker output is not defined");

			// A rooted output path is made relative to the current directory, to match how the
			// input paths are handled below.
			if (Path.IsPathRooted(output))
				output = GetRelativeFilePath(Environment.CurrentDirectory, output);

			// CXSTM8 links to an intermediate .sm8 file, while finalOutput keeps the requested
			// name for the conversion step. For example, Debug/app.s19 becomes Debug/app.sm8.
			if (ToolSubtype == GCCCompile.ToolSubtype.CXSTM8)
			{
				finalOutput = output;
				output = Path.ChangeExtension(output, ".sm8");
			}
			
			// The normalized path is written back to the item before switches are parsed and its
			// command line is built, so they see the rewritten value.
			output = output.Replace('\\', '/');
			Sources[0].SetMetadata("OutputFile", output);

			var switches = ParseSwitchDefinitions("Link", null);
			
			// The library-names switch is mandatory for GCC. It and ExtraRPATH are removed from
			// the generic switch list so that pass does not emit them, and the library names are
			// appended after the object files instead.
			var additionalInputSwitch = switches.FirstOrDefault(sw => sw.Name == "AdditionalLibraryNames");
			if (ToolchainSubtype == VisualGDBTask.KnownToolchainSubtype.GCC && additionalInputSwitch == null)
				throw new Exception("Failed to find the 'AdditionalLibraryNames' switch");

			if(additionalInputSwitch != null)
				switches = switches.Where(sw => sw.Name != additionalInputSwitch.Name && sw.Name != "ExtraRPATH").ToArray();

			// AdditionalLinkerInputs is blanked for the generic pass because these inputs are
			// appended explicitly after the objects.
			Dictionary<string, string> replacedMetadata = new Dictionary<string, string>();
			replacedMetadata["AdditionalLinkerInputs"] = "";

			var currentDir = Environment.CurrentDirectory;
			// With the default UseFullPathsForExternalSources of true, this block is skipped.
			// Otherwise each ';'-separated LinkerScript entry containing a drive-style path is
			// rewritten, and the override is only recorded if something changed.
			if (!string.IsNullOrEmpty(LocalBuildScript) && !UseFullPathsForExternalSources)
			{
				foreach(var metadataWithDirs in new[] { "LinkerScript"})
				{
					var value = Sources[0].GetMetadata(metadataWithDirs) ?? "";
					if (value.Contains(@":\") || value.Contains(@":/"))
					{
						//Absolute path - needs to be replaced
						var newValue = string.Join(";", value.Split(';').Select(p => ReplaceAbsoluteWindowsPathWithRelativePath(p, currentDir)));
						if (newValue != value)
							replacedMetadata[metadataWithDirs] = newValue;
					}
				}
			}

			
			var args = SmartSwitchTask.BuildCommandLineForItem(_BuildHelper, switches, Sources[0], replacedMetadata);
			List<string> allInputs = new List<string>();

			StringBuilder sb = new StringBuilder();
			sb.Append(args);

			string niceOutput = null;

			// Vendor toolchains always get a map or listing file: IAR uses --map, and
			// ARMCC/ARMClang use --list with a default .lst extension. GNU gets -Wl,-Map only when
			// GenerateMapFile is set. niceOutput later feeds the completion message.
			switch(ToolchainSubtype)
			{
				case VisualGDBTask.KnownToolchainSubtype.ARMCC:
				case VisualGDBTask.KnownToolchainSubtype.IAR:
				case VisualGDBTask.KnownToolchainSubtype.ARMClang:
					niceOutput = Sources[0].GetMetadata("MapFileName");
					if (string.IsNullOrEmpty(niceOutput))	//IAR generates .sim/.map files that cannot be simulated/loaded. Project teamplte prevents the generation of the map file in the toolchain.
						niceOutput = MakeGNUSafePath(Path.ChangeExtension(output, IsARMCC ? ".lst" : ".map"));
					if (ToolchainSubtype == VisualGDBTask.KnownToolchainSubtype.IAR)
						sb.Append(" --map " + niceOutput);
					else
						sb.Append(" --list " + niceOutput);
					break;
				default:
					if(IsMetadataTrue(Sources[0], "GenerateMapFile"))
					{
						niceOutput = Sources[0].GetMetadata("MapFileName");
						if (string.IsNullOrEmpty(niceOutput))
							niceOutput = MakeGNUSafePath(Path.ChangeExtension(output, ".map"));
						sb.Append(" -Wl,-Map=" + niceOutput);
					}
					break;
			}
			

			if (!string.IsNullOrEmpty(ExplicitSysroot))
			{
				sb.Append(" --sysroot=" + MakeGNUSafePath(ExplicitSysroot) + " ");
			}

			// The toolchain-specific prefix goes before any input file.
			string linkerFlagPrefix = BuildToolchainSpecificFlagsPrefix();

			sb.Append(" " + linkerFlagPrefix);

			if (useLinkerGroups)
				sb.Append(" -Wl,--start-group");

			string currentDirectory = Environment.CurrentDirectory;
			string outputDirectory = Path.GetDirectoryName(output);
			bool isInWholeArchiveBlock = false;

			// A non-null list switches the loop below to collecting CXSTM8 inputs instead of
			// appending them to the command line.
			List<string> inputListEntries = null;
			if (ToolSubtype == GCCCompile.ToolSubtype.CXSTM8)
				inputListEntries = new List<string>();
			

			// Each non-empty source is made relative if rooted, and recorded unquoted in
			// allInputs, which becomes the invocation's input list. For GNU, consecutive
			// LinkWholeArchive items share one pair of markers, so A(whole), B(whole), C yields
			// "-Wl,--whole-archive A B -Wl,--no-whole-archive C". IAR instead gets --whole_archive
			// before each such item.
			foreach (ITaskItem f in Sources)
			{
				var s = f.ItemSpec;
				if (string.IsNullOrEmpty(s))
					continue;

				if (Path.IsPathRooted(s))
					s = GetRelativeFilePath(currentDirectory, s);

				allInputs.Add(s);
				s = MakeGNUSafePath(s);
				if (inputListEntries != null)
					inputListEntries.Add(s);
				else
				{
					if (f.GetMetadata("LinkWholeArchive")?.ToLower() == "true")
					{
						if(ToolchainSubtype == VisualGDBTask.KnownToolchainSubtype.IAR)
							sb.Append(" --whole_archive");
						else if (!isInWholeArchiveBlock)
						{
							isInWholeArchiveBlock = true;
							sb.Append(" -Wl,--whole-archive");
						}
					}
					else
					{
						if (isInWholeArchiveBlock)
						{
							isInWholeArchiveBlock = false;
							sb.Append(" -Wl,--no-whole-archive");
						}
					}
					sb.Append(" ");
					sb.Append(s);
				}
			}

			// Closes a block still open after the last object, so libraries added later are not
			// pulled in whole.
			if (isInWholeArchiveBlock)
			{
				isInWholeArchiveBlock = false;
				sb.Append(" -Wl,--no-whole-archive");
			}

			// The conditional access makes userInputs null when the switch was not found, which is
			// possible for non-GCC toolchains.
			string userInputs = additionalInputSwitch?.ToCommandLineArgs(Sources[0].GetMetadata(additionalInputSwitch?.Name ?? ""));
			if (!string.IsNullOrEmpty(userInputs))
			{
				sb.Append(" ");
				sb.Append(userInputs);
			}

			var linkerScript = Sources[0].GetMetadata("LinkerScript");

			// Excluded implicit scripts are ignored. If an explicit script is set but does not
			// match any implicit one, a warning is issued; the paths are compared as full,
			// lower-cased, forward-slash strings, and any path error silently suppresses the
			// warning. With no explicit script, the first implicit one is passed through the
			// project's LinkerScript switch, or a fallback "-T" switch.
			var scripts = ImplicitLinkerScripts?.Where(s => s.GetMetadata("ExcludedFromBuild")?.ToLower() != "true").Select(s => s.ItemSpec)?.ToArray();
			if(scripts != null && scripts.Length > 0)
			{
				if (!string.IsNullOrEmpty(linkerScript))
				{
					try
					{
						var normalizedLinkerScript = Path.GetFullPath(linkerScript).ToLower().Replace('\\', '/');
						if (scripts.FirstOrDefault(s => Path.GetFullPath(s).ToLower().Replace('\\', '/') == normalizedLinkerScript) == null)
							OutputWarning("Explicit linker script in project properties (" + linkerScript + ") overrides the scripts included in Solution Explorer.");
					}
					catch
					{
					}
				}
				else
				{
					if(scripts.Length > 1)
						OutputWarning("Multiple linker script files included in the project and none is specified via Project Properties. VisualGDB is arbitrarily picking " + scripts[0] + ". Please change the item type of the unnecessary ones to 'Does not participate in build' to avoid the ambiguity.");

					linkerScript = scripts[0];
					sb.Append(" ");
					var forcedLinkerSwitch = switches.FirstOrDefault(sw => sw.Name == "LinkerScript") as SmartSwitchTask.SmartToolSwitch.String ??
						new SmartSwitchTask.SmartToolSwitch.String("LinkerScript", "-", "T", true);
					sb.Append(forcedLinkerSwitch.ToCommandLineArgs(linkerScript));
				}
			}

			// Empty entries are skipped, while $ORIGIN and Unix-absolute entries are kept as they
			// are. Other rooted paths become $ORIGIN plus the path relative to the output
			// directory, and relative ones get an $ORIGIN/ prefix, so "lib\x" becomes
			// "$ORIGIN/lib/x". Duplicates are emitted once, single-quoted.
			if (RPATH != null)
			{
				var rpath = new List<string>();
				foreach (var r in RPATH)
				{
					if (string.IsNullOrEmpty(r))
						continue;
					if (r.StartsWith("$ORIGIN"))
						rpath.Add(r);
					else if (r[0] == '/')
						rpath.Add(r);
					else if (Path.IsPathRooted(r))
						rpath.Add("$ORIGIN/" + (GetRelativeFilePath(outputDirectory, r)).Replace('\\', '/'));
					else
						rpath.Add("$ORIGIN/" + (r).Replace('\\', '/'));
				}
				foreach (var path in rpath.Distinct())
				{
					sb.Append(" ");
					sb.AppendFormat("-Wl,--rpath='{0}'", path);
				}
			}

			// Additional inputs come after the objects and library names but still inside the
			// linker group. They go into the CXSTM8 list when one is active, and are always
			// tracked as inputs.
			if (!string.IsNullOrEmpty(additionalInputs))
			{
				foreach (var inp in additionalInputs.Split(';').Where((i) => i != ""))
				{
					var safeInput = default(SmartSwitchTask.FlagFormattingContext).TransformPath(inp);
					if (inputListEntries != null)
						inputListEntries.Add(safeInput);
					else
					{
						sb.Append(" ");
						sb.Append(safeInput);
					}
					allInputs.Add(inp);
				}
			}

			// The group closes before the project-reference flags, so those flags sit outside it.
			if (useLinkerGroups)
				sb.Append(" -Wl,--end-group");

			var srcFileCommand = BuildFlagsFromProjectReferences();
			if (!string.IsNullOrEmpty(srcFileCommand))
			{
				sb.Append(" ");
				sb.Append(srcFileCommand);
			}


			if (!string.IsNullOrEmpty(RemoteBuildMakefile) && ReferencedProjectOutputs != null && ReferencedProjectOutputs.Length > 0)
			{
				//Save a special FastUpTo db for remote linking that includes libraries as explicit dependencies
				var db = new FastDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.Linker);
				foreach(var item in ReferencedProjectOutputs)
				{
					var dbFile = item.GetMetadata("FastUpToDateCheckDatabaseFile");
					if(!string.IsNullOrEmpty(dbFile))
					{
						var projectDir = item.GetMetadata("DefiningProjectDir");
						// A relative database path is resolved against the referencing project's
						// directory, and missing databases are skipped.
						if (!Path.IsPathRooted(dbFile))
							dbFile = Path.Combine(projectDir, dbFile);
						if (!string.IsNullOrEmpty(dbFile) && File.Exists(dbFile))
							db.AddRecord(dbFile, File.GetLastWriteTime(dbFile));
					}
				}
				db.Save(FastUpToDateCheckDatabaseFile, true, true);
			}

			// CXSTM8 needs both a linker script and a list file. Entries are rewritten quoted,
			// with forward slashes, one per CRLF line. The file is only written when its content
			// differs, which keeps its timestamp stable. The script is appended last as a
			// positional argument.
			if (ToolSubtype == GCCCompile.ToolSubtype.CXSTM8)
			{
				if (string.IsNullOrEmpty(linkerScript))
					throw new Exception("CXSTM8 projects require an explicit linker script!");
				if (string.IsNullOrEmpty(InputListFile))
					throw new Exception("CXSTM8 projects must define a linker input list file");
				var text = string.Join("\r\n", inputListEntries.Select(f => f.Trim('"').Replace('\\', '/')).Select(x => "\"" + x + "\"").ToArray());
				if (!File.Exists(InputListFile) || File.ReadAllText(InputListFile) != text)
					File.WriteAllText(InputListFile, text);
				sb.Append(" ");
				sb.Append(linkerScript);
			}



			// Listing the script as an input means editing it counts as an input change.
			if (!string.IsNullOrEmpty(linkerScript))
				allInputs.Add(linkerScript);

			// The response file sits beside the output, so Debug/app.elf uses Debug/app.link.rsp.
			var tool = new SimpleToolInvocation(sb.ToString(), output, Path.ChangeExtension(output, ".link.rsp"), allInputs,
				GCCCompile.GetResponseFilePrefix(ToolSubtype), SuppressRSPFiles)
			{MessagesWhenDone = niceOutput == null ? null : new[] { "Map file saved to file://" + Path.GetFullPath(niceOutput)}};

			var customPostLinkTool = Sources[0].GetMetadata("CustomPostLinkTool");
			if(!string.IsNullOrEmpty(customPostLinkTool))
			{
				var postLinkArgs = Sources[0].GetMetadata("CustomPostLinkArguments") ?? "";
				// Both $< and $@ expand to the link output, and $* expands to the full linker
				// argument string built above.
				postLinkArgs = postLinkArgs.Replace("$<", output).Replace("$@", output).Replace("$*", sb.ToString());
				tool.CustomStep = new VisualGDBTask.CustomStep() { Executable = customPostLinkTool, Arguments = postLinkArgs };
			}

			// A null or empty script makes GetFullPath throw, which leaves EffectiveLinkerScript
			// unchanged.
			try
			{
				EffectiveLinkerScript = Path.GetFullPath(linkerScript);
			}
			catch { }

			if(ToolSubtype == GCCCompile.ToolSubtype.CXSTM8)
			{
				//We need to link it to ELF first and then convert to .S19 in a form that is supported by simulavr
				var elfFile = Path.ChangeExtension(finalOutput, ".elf");
				// The conversion runs cvdwarf from ToolPath on the .sm8 file and writes the .elf.
				// Its finalizer passes the exit code, the .elf and the final output path to
				// ReplaceFileOnSuccess.
				var convert = new SimpleToolInvocation(output + " -o " + elfFile, finalOutput, Path.ChangeExtension(output, ".cvdwarf.rsp"), new string[] { output }, "@", true)
				{
					ToolOverride = Path.GetFullPath(Path.Combine(ToolPath, "cvdwarf.exe")),
					Finalizer = (exitCode) =>
					{
						VisualGDBTask.ReplaceFileOnSuccess(exitCode, elfFile, finalOutput);
					}
				};
				return new[] { tool, convert };
			}

			return new[] { tool };
		}

		protected override void OnOutputOutOfDate(SimpleToolInvocation inv, string status)
		{
			OutputSyntheticMessage("Re-linking " + inv.Output + " due to " + status, Microsoft.Build.Framework.MessageImportance.Low, OutputLineType.Info);
		}

		protected override string GetPreInvocationMessage(SimpleToolInvocation inv)
		{
			return "Linking " + inv.Output.Replace('\\', '/') + "...";
		}
	}
}
