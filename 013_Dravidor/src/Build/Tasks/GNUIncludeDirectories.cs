/*
 * Turns the include-directory metadata of MSBuild source items into local paths and gathers the
 * set of raw directories for other use. ResolveGNUIncludeDirectories collects the distinct
 * directories from both metadata lists and maps each one once through ordered rules, the last of
 * which is the BuildHelper's path translation. It then writes the mapped lists back onto the same
 * items and drops any directory that produced no mapping. GetAllIntelliSenseDirectories collects
 * the same distinct set and returns each raw directory as a task item, without mapping it.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	public class ResolveGNUIncludeDirectories : Task
	{
		[Required]
		public ITaskItem[] SourcesWithRawPaths { get; set; }
		[Output]
		public ITaskItem[] SourcesWithAdjustedPaths { get; set; }


		[Required]
		public string VisualGDBSettingsFile { get; set; }
		[Required]
		public string TargetPath { get; set; }


		public string SolutionPath { get; set; }
		public string Sysroot { get; set; }
		public string TestFrameworkSubdirectory { get; set; }
		public string TestFrameworkPath { get; set; }
		public bool IsRemoteBuild { get; set; }

		public string ProjectDir { get; set; }

		public string ProjectName { get; set; }

		/// <summary>
		/// Initializes the VisualGDB assembly locator only while its Location is still unset.
		/// </summary>
		public ResolveGNUIncludeDirectories()
		{
			if (VisualGDBAssemblyLocator.Location == null)
				VisualGDBAssemblyLocator.Initialize();
		}

		public override bool Execute()
		{
			try
			{
				// The output is the same array as the input, so the SetMetadata calls made later
				// by MapDirectories show up through both properties.
				SourcesWithAdjustedPaths = SourcesWithRawPaths;
				// The keys remove duplicates, so a directory shared by many sources is mapped and
				// logged once. Entries that are empty because of ";;" or a trailing ";" are
				// skipped below.
				Dictionary<string, DirectoryContext> includePathToMSBuild = new Dictionary<string, DirectoryContext>();
				foreach (var src in SourcesWithRawPaths)
				{
					foreach (var dir in src.GetMetadata("AdditionalIncludeDirectories").Split(';'))
						if (dir != "")
							includePathToMSBuild[dir] = new DirectoryContext();
					foreach (var dir in (src.GetMetadata("AdditionalSystemIncludeDirectories") ?? "").Split(';'))
						if (dir != "")
							includePathToMSBuild[dir] = new DirectoryContext();
				}

				var settings = BuildHelper.BuildSettings(VisualGDBSettingsFile, TargetPath, SolutionPath, new VisualGDB.Interfaces.ReferencedProjectInformation[0], null);

				IBuildEngine globalEngine = this.BuildEngine;

				using (BuildHelper helper = new BuildHelper(VisualGDBSettingsFile, ProjectName, settings, new BuildLogOutputAdapter(Log)))
				{
					foreach (var kv in includePathToMSBuild)
					{
						try
						{
							// The first rule that matches wins. With TestFrameworkSubdirectory
							// "tf", "tf/include" becomes TestFrameworkPath combined with
							// "include". With a Sysroot, "=/usr/include" loses its leading '=' and
							// '/' and becomes Sysroot combined with "usr/include". "." becomes
							// ProjectDir.
							if (IsRemoteBuild && !string.IsNullOrEmpty(TestFrameworkSubdirectory) && !string.IsNullOrEmpty(TestFrameworkPath) && kv.Key.StartsWith(TestFrameworkSubdirectory + "/"))
								kv.Value.MappedDirectory = Path.Combine(TestFrameworkPath, kv.Key.Substring(TestFrameworkSubdirectory.Length + 1));
							else if (kv.Key.StartsWith("=") && !string.IsNullOrEmpty(Sysroot))
								kv.Value.MappedDirectory = Path.Combine(Sysroot, kv.Key.TrimStart('=', '/'));
							else if (kv.Key == ".")
								kv.Value.MappedDirectory = ProjectDir;
							else
								kv.Value.MappedDirectory = helper.GCCSourcePathToLocalSourcePath(kv.Key, true);

							// A relative key that is still unmapped, meaning it has no leading
							// slash or backslash and no drive letter, is resolved against the
							// project: "inc" with ProjectDir "C:\proj\" becomes "C:\proj\inc".
							if (kv.Value.MappedDirectory == null && !string.IsNullOrEmpty(kv.Key) && kv.Key[0] != '\\' && kv.Key[0] != '/')
								if (kv.Key.Length < 2 || kv.Key[1] != ':')
									kv.Value.MappedDirectory = ProjectDir.TrimEnd('\\') + "\\" + kv.Key;

							// Removes a trailing "/." or "\.", so "C:\proj\sub\." becomes
							// "C:\proj\sub".
							if (kv.Value.MappedDirectory != null)
								if (kv.Value.MappedDirectory.EndsWith("/.") || kv.Value.MappedDirectory.EndsWith("\\."))
									kv.Value.MappedDirectory = kv.Value.MappedDirectory.Substring(0, kv.Value.MappedDirectory.Length - 2);
							// A Win32-style key that nothing mapped is kept as it is.
							if (kv.Value.MappedDirectory == null && GCCCompile.IsWin32StylePath(kv.Key))
								kv.Value.MappedDirectory = kv.Key;

							helper.StoreDiagnosticLine("Mapped MSBuild include directory: '" + kv.Key + "' => '" + kv.Value.MappedDirectory + "'");
						}
						catch (Exception ex)
						{
							// A failure affects only this directory. It keeps whatever was
							// assigned before the throw, and a null value means MapDirectories
							// later drops it.
							helper.StoreDiagnosticLine(ex.Message);
						}
					}
				}

				foreach (var src in SourcesWithRawPaths)
				{
					MapDirectories(includePathToMSBuild, src, "AdditionalIncludeDirectories");
					MapDirectories(includePathToMSBuild, src, "AdditionalSystemIncludeDirectories");
				}
				return true;
			}
			catch (Exception ex)
			{
				// Any failure outside the per-directory loop fails the whole task after the
				// exception is reported.
				BuildHelper.LogIntelliSenseRelatedException(ex, "Failed to query IntelliSense directories for " + VisualGDBSettingsFile);
				SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
				return false;
			}
		}

		/// <summary>
		/// Rewrites one metadata list with the mapped paths and leaves out unmapped entries: "a;b;"
		/// with b unmapped becomes "A".
		/// </summary>
		static void MapDirectories(Dictionary<string, DirectoryContext> dict, ITaskItem src, string key)
		{
			var dirs = src.GetMetadata(key).Split(';').Where(d => d != "").Select(d => dict[d].MappedDirectory).Where(d => !string.IsNullOrEmpty(d)).ToArray();
			src.SetMetadata(key, string.Join(";", dirs));
		}

		/// <summary>
		/// This is a reference type, so the loop in Execute can set MappedDirectory through
		/// kv.Value without writing to the dictionary while it enumerates it.
		/// </summary>
		class DirectoryContext
		{
			public string MappedDirectory;
		}
	}

	public class GetAllIntelliSenseDirectories : Task
	{
		[Required]
		public ITaskItem[] SourcesWithRawPaths { get; set; }

		[Output]
		public ITaskItem[] AnnotatedDirectories { get; set; }

		[Required]
		public string VisualGDBSettingsFile { get; set; }
		[Required]
		public string TargetPath { get; set; }

		public string SolutionPath { get; set; }

		public string ProjectName { get; set; }

		public override bool Execute()
		{
			try
			{
				// Used only as a set of distinct directories; the bool values are never read.
				var allItems = new Dictionary<string, bool>();
				foreach (var src in SourcesWithRawPaths)
				{
					foreach (var dir in src.GetMetadata("AdditionalIncludeDirectories").Split(';'))
						if (dir != "")
							allItems[dir] = false;
					foreach (var dir in (src.GetMetadata("AdditionalSystemIncludeDirectories") ?? "").Split(';'))
						if (dir != "")
							allItems[dir] = false;
				}

				List<ITaskItem> items = new List<ITaskItem>();

				var settings = BuildHelper.BuildSettings(VisualGDBSettingsFile, TargetPath, SolutionPath, new VisualGDB.Interfaces.ReferencedProjectInformation[0], null);

				using (var helper = new BuildHelper(VisualGDBSettingsFile, ProjectName, settings, new BuildLogOutputAdapter(Log)))
				{
					foreach (var kv in allItems)
					{
						items.Add(new TaskItem(kv.Key));
					}
				}

				AnnotatedDirectories = items.ToArray();
				return true;
			}
			catch (Exception ex)
			{
				SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
				return false;
			}
		}
	}
}
