/*
 * Base MSBuild task shared by the toolchain tasks: it finds the tool, routes output and errors,
 * and manages the fast dependency database. Execute checks or chooses the tool path, creates a
 * BuildHelper unless RequiresBuildHelper is false, and prepares the database. It then calls the
 * derived DoExecuteOrThrow and saves the database only if that returns normally. Messages go
 * through the BuildHelper when one exists and to the MSBuild log otherwise. The helper is disposed
 * at the end of every Execute. The remaining static helpers build GNU-style paths, relative paths
 * and Make-safe echo text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using FenteRel;
using ZalmeZa.Building;
using VisualGDB;
using VisualGDB.Builder;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	public enum RemoteBuildToolType
	{
		Make,
		Ninja,
	};

	internal enum MessageQueueingMode
	{
		None,
		NonBlocking,
		Blocking,
	};

	public abstract class VisualGDBTask : SmartSwitchTask
	{
		public string ToolchainPrefix { get; set; }

		protected VisualGDB.MSBuild.BuildHelper _BuildHelper;

		/// <summary>
		/// Stores the write time of each file path for one pass, so repeated lookups do not touch
		/// the disk. The path is converted to a local path through the BuildHelper.
		/// </summary>
		protected class TimestampCache
		{
			private BuildHelper _BuildHelper;

			struct TimestampAndLocalPath
			{
				public DateTime Timestamp;
				public string LocalPath;
			}

			Dictionary<string, TimestampAndLocalPath> _KnownTimestamps = new Dictionary<string, TimestampAndLocalPath>();

			public TimestampCache(BuildHelper buildHelper)
			{
				_BuildHelper = buildHelper;
			}

			public DateTime GetLastModificationTime(string filePath, out string localPath)
			{
				TimestampAndLocalPath res;

				if (_KnownTimestamps.TryGetValue(filePath, out res))
				{
					localPath = res.LocalPath;
					return res.Timestamp;
				}

				// A path that does not exist gets DateTime.MaxValue, so it counts as newer than
				// any output.
				res.LocalPath = localPath = _BuildHelper.GCCSourcePathToLocalSourcePath(filePath, false);

				if (filePath != null && File.Exists(localPath))
					res.Timestamp = File.GetLastWriteTime(localPath);
				else
					res.Timestamp = DateTime.MaxValue;
				_KnownTimestamps[filePath] = res;
				return res.Timestamp;
			}

			public DateTime GetLastModificationTime(string filePath)
			{
				string localPath;
				return GetLastModificationTime(filePath, out localPath);
			}
		}

		public class ToolFailedException : Exception
		{
			public ToolFailedException(string msg)
				: base(msg)
			{
			}
		}

		public string FastUpToDateCheckDatabaseFile { get; set; }

		public enum KnownToolchainSubtype
		{
			GCC,
			ARMCC,
			ARMClang,
			IAR,
			CXSTM8
		}

		/// <summary>
		/// Wraps the text in double quotes only when it contains a space. Null passes through
		/// unchanged.
		/// </summary>
		public static string QuoteIfNeeded(string str)
		{
			if (str?.Contains(" ") == true)
				return "\"" + str + "\"";
			return str;
		}

		public static string ChangeExtension(string path, string newExt)
		{
			return Path.ChangeExtension(path, newExt).Replace('\\', '/');
		}

		protected static bool IsMetadataTrue(ITaskItem item, string key)
		{
			// The comparison ignores case, so "True" and "TRUE" also count as true.
			return item.GetMetadata(key)?.ToLower() == "true";
		}

		protected class CustomStep
		{
			public string Executable;
			public string Arguments;
			public bool DeleteObjectFileOnFailure;
		};
		private string _GNUToolchainSubtype;

		public VisualGDBTask()
		{
			VisualGDBAssemblyLocator.Initialize();
		}

		protected abstract void DoExecuteOrThrow(string tool);

		protected override System.Text.Encoding StandardErrorEncoding
		{
			get
			{
				return Encoding.UTF8;
			}
		}

		protected override System.Text.Encoding StandardOutputEncoding
		{
			get
			{
				return Encoding.UTF8;
			}
		}

		protected bool ErrorLinesReported { get; private set; }
		protected override void LogEventsFromTextOutput(string singleLine, MessageImportance messageImportance)
		{
			SendLineFromExternalToolToOutputSinks(singleLine, false, null, messageImportance);
		}

		protected void SendLineFromExternalToolToOutputSinks(string line, bool isStderr, IDisposable fileScope, MessageImportance importance = MessageImportance.High)
		{
			if (_BuildHelper != null)
				_BuildHelper.SendLineToOutputSinks(line, isStderr, fileScope);
			else
				base.LogEventsFromTextOutput(line, importance);
		}

		protected void OutputSyntheticMessage(string line, MessageImportance messageImportance, OutputLineType type = OutputLineType.Info)
		{
			bool sentToAdvancedSink = false;
			// High- or normal-importance messages, and any warning or error, go to the BuildHelper
			// when one exists. Low-importance Info and CustomMessage lines always go to the
			// MSBuild log.
			if(messageImportance != MessageImportance.Low || (type != OutputLineType.Info && type != OutputLineType.CustomMessage))
			{
				if(_BuildHelper != null)
				{
					_BuildHelper.SendSyntheticLineToAdvancedSink(line, type, null);
					sentToAdvancedSink = true;
				}
			}

			if (!sentToAdvancedSink)
			{
				switch (type)
				{
					case OutputLineType.Warning:
						this.Log.LogWarning(line);
						break;
					case OutputLineType.Error:
						this.Log.LogError(line);
						break;
					default:
						this.Log.LogMessage(messageImportance, line);
						break;
				}
			}
		}

		protected override void OutputException(Exception ex, bool isWarning)
		{
			if (_BuildHelper != null)
				_BuildHelper.SendSyntheticLineToAdvancedSink(ex.Message, isWarning ? OutputLineType.Warning : OutputLineType.Error, null);
			else
				base.OutputException(ex, isWarning);
		}

		protected void OutputWarning(string line)
		{
			OutputSyntheticMessage(line, MessageImportance.High, OutputLineType.Warning);
		}

		/// <summary>
		/// Converts to forward slashes and quotes the path if it contains a space and does not
		/// already start with a quote. For example, C:\my dir\a.c becomes "C:/my dir/a.c".
		/// </summary>
		protected static string MakeGNUSafePath(string path)
		{
			path = path.Replace('\\', '/');
			if (path.Contains(" ") && path[0] != '"')
				path = "\"" + path + "\"";
			return path;
		}

		protected override Dictionary<string, string> EnvironmentOverride
		{
			get
			{
				// Without ExtraPath, no environment override is supplied. With it, PATH is set to
				// the text "%PATH%;" followed by ExtraPath.
				if (ExtraPath == null)
					return null;
				return new Dictionary<string, string>()
							{
								{ "PATH", "%PATH%;" + ExtraPath },
							};
			}
		}
		public string ExtraPath { get; set; }

		[Required]
		public string VisualGDBSettingsFile { get; set; }

		[Required]
		public string TargetPath { get; set; }

		public string ProjectName { get; set; }

		protected FastDependencyDatabase DependencyDatabase { get; private set; }

		/// <summary>
		/// Records when this task object was constructed.
		/// </summary>
		public DateTime CreationTime = DateTime.Now;

		/// <summary>
		/// Derived tasks can set this to false so that Execute creates no BuildHelper.
		/// </summary>
		protected bool RequiresBuildHelper = true;
		protected virtual FastDependencyDatabase.DependencyRecordSource DependencyRecordType
		{
			get
			{
				return FastDependencyDatabase.DependencyRecordSource.None;
			}
		}

		public string RemoteBuildMakefile { get; set; }
		public string RemoteBuildTool { get; set; }
		public string LocalBuildScript { get; set; }

		public static RemoteBuildToolType ParseToolType(string type)
		{
			// Only "ninja", in any case, selects Ninja. Every other value, including null, means
			// Make.
			if (type?.ToLower() == "ninja")
				return RemoteBuildToolType.Ninja;
			else
				return RemoteBuildToolType.Make;
		}

		protected RemoteBuildToolType ParsedRemoteToolType
		{
			get
			{
				return ParseToolType(RemoteBuildTool);
			}
		}

		public static string EscapeEchoArgument(string str)
		{
			// Escapes text for a double-quoted echo inside a Make recipe. Backslash and quote are
			// escaped for the shell, and "$" becomes "\$$" so Make passes "\$" on to the shell.
			// For example, a"b$c becomes a\"b\$$c.
			return str.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$$");
		}

		public override bool Execute()
		{
			try
			{
				string pathToTool = null;
				// A local build needs the tool to exist under ToolPath. A remote build uses the
				// bare ToolName, which is resolved on the remote side.
				if (string.IsNullOrEmpty(RemoteBuildMakefile))
				{
					pathToTool = Path.GetFullPath(Path.Combine(ToolPath, ToolName));
					if (!File.Exists(pathToTool))
						throw new Exception("Missing " + pathToTool);
				}
				else
					pathToTool = ToolName;

				if(RequiresBuildHelper)
					_BuildHelper = new BuildHelper(VisualGDBSettingsFile,
						ProjectName,
						InitializeBuiltProjectContext.GetCachedInfoForProject(VisualGDBSettingsFile),
						new BuildLogOutputAdapter(Log, MessageQueueingMode.None),
						VisualGDB.MSBuild.MSBuildActionType.Build, null);

				// The database is used only for local builds where the task records dependencies.
				// A failure to mark the file dirty is ignored.
				if (!string.IsNullOrEmpty(FastUpToDateCheckDatabaseFile) && string.IsNullOrEmpty(RemoteBuildMakefile) && DependencyRecordType != FastDependencyDatabase.DependencyRecordSource.None)
				{
					try
					{
						FenteRel.FastDependencyDatabase.MarkDirty(FastUpToDateCheckDatabaseFile, true, false);
					}
					catch
					{
					}
					DependencyDatabase = new FastDependencyDatabase(DependencyRecordType);
				}

				DoExecuteOrThrow(pathToTool);
				// This is reached only when DoExecuteOrThrow returns normally, so a failed build
				// does not save new records.
				DependencyDatabase?.Save(FastUpToDateCheckDatabaseFile, true, true);
				return true;
			}
			catch (Exception ex)
			{
				if ((ex is ToolFailedException) && HasLoggedErrors)	//Do not duplicate the error message if some error messages have been relayed from the tool via the standard error
					return false;						
				OutputException(ex, false);
				return false;
			}
			finally
			{
				// The helper is disposed and cleared even after a failure.
				if (_BuildHelper != null)
					_BuildHelper.Dispose();
				_BuildHelper = null;
			}
		}

		/// <summary>
		/// Returns a path to absolutePath relative to directory. Components are compared without
		/// regard to case, and the full path is returned if not even the first component matches.
		/// For example, directory C:\a\b and file C:\a\c\d.txt share two components, giving
		/// ..\c\d.txt. A path that is not rooted is returned unchanged.
		/// </summary>
		public static string GetRelativeFilePath(string directory, string absolutePath)
		{
			if (!Path.IsPathRooted(absolutePath))
				return absolutePath;

			char[] dirSeparators = new char[] { '/', '\\' };
			directory = Path.GetFullPath(directory);
			absolutePath = Path.GetFullPath(absolutePath);

			string[] dirComps = directory.Split(dirSeparators, StringSplitOptions.RemoveEmptyEntries);
			string[] fileComps = absolutePath.Split(dirSeparators, StringSplitOptions.RemoveEmptyEntries);
			int i;
			for (i = 0; i < Math.Min(dirComps.Length, fileComps.Length); i++)
				if (string.Compare(dirComps[i], fileComps[i], true) != 0)
					break;

			if (i == 0)
				return Path.GetFullPath(absolutePath);
			string target = "";
			for (int j = i; j < dirComps.Length; j++)
				target = Path.Combine(target, "..");
			for (int j = i; j < fileComps.Length; j++)
				target = Path.Combine(target, fileComps[j]);
			return target;
		}

		public static void AddOptionFromRelativePath(List<string> options, string baseDirRelative, string baseDirFull, string path, string prefix)
		{
			if (string.IsNullOrEmpty(path))
				return;
			// Paths starting with '/' or '=' are passed through unchanged. For example, prefix
			// "-I", baseDirRelative "..", baseDirFull C:\p and path C:\p\inc give -I../inc.
			if (path[0] != '/' && path[0] != '=')
			{
				if (Path.IsPathRooted(path))
					path = Path.Combine(baseDirRelative, GetRelativeFilePath(baseDirFull, path));
				else
					path = Path.Combine(baseDirRelative, path);
			}
			options.Add(prefix + VisualGDBTask.MakeGNUSafePath(path));
		}

		public ITaskItem[] ExtraSettingsContainers { get; set; }



		/// <summary>
		/// Each extra settings item is turned into command-line flags. The item's ItemType metadata
		/// selects the switch definitions and the item itself supplies the values. Each non-empty
		/// result is followed by a space so that the whole string can be placed in front of other
		/// flags.
		/// </summary>
		protected string BuildToolchainSpecificFlagsPrefix()
		{
			StringBuilder res = new StringBuilder();

			if (ExtraSettingsContainers != null && ExtraSettingsContainers.Length > 0)
				foreach (var container in ExtraSettingsContainers)
				{
					string type = container.GetMetadata("ItemType");
					var settings = ParseSwitchDefinitions(type, new string[] { container.ItemSpec });
					string args = BuildCommandLineForItem(_BuildHelper, settings, container, null, new FlagFormattingContext(), null);
					if (!string.IsNullOrEmpty(args))
					{
						res.Append(args);
						res.Append(" ");
					}
				}

			return res.ToString();
		}

		public string GNUToolchainSubtype
		{
			get { return _GNUToolchainSubtype; }
			set
			{
				_GNUToolchainSubtype = value;
				// The subtype is matched against the enum names without regard to case. An unknown
				// value gives the enum's default, GCC.
				ToolchainSubtype = Enum.GetValues(typeof(KnownToolchainSubtype)).OfType<KnownToolchainSubtype>().FirstOrDefault(t => StringComparer.InvariantCultureIgnoreCase.Compare(t.ToString(), value) == 0);
			}
		}

		protected KnownToolchainSubtype ToolchainSubtype { get; private set; }

		public string Workarounds { get; set; }

		protected bool SuppressRSPFiles
		{
			get
			{
				if (Workarounds == null)
					return false;
				// "norsp" anywhere in Workarounds, in any case, turns response files off.
				if (Workarounds.IndexOf("norsp", StringComparison.InvariantCultureIgnoreCase) == -1)
					return false;

				return true;
			}
		}

		public static string ReplaceNonIdentifierCharacters(string sourcePath)
		{
			// Every character that is not a letter, digit or underscore becomes an underscore. For
			// example, src/main.c becomes src_main_c.
			char[] cs = sourcePath.ToCharArray();
			for (int i = 0; i < cs.Length; i++)
				if (!Char.IsLetterOrDigit(cs[i]) && cs[i] != '_')
					cs[i] = '_';
			return new string(cs);
		}

		public static void ReplaceFileOnSuccess(int exitCode, string input, string output)
		{
			// On success the input file replaces the output. If Move throws, the input is copied
			// and then deleted instead. On failure, or when there is no input, any existing output
			// is deleted, so a stale result is not kept.
			if (exitCode == 0 && File.Exists(input))
			{
				if (File.Exists(output))
					File.Delete(output);

				try
				{
					File.Move(input, output);
				}
				catch
				{
					File.Copy(input, output);
					File.Delete(input);
				}
			}
			else if (File.Exists(output))
				File.Delete(output);
		}

		protected static string ReplaceAbsoluteWindowsPathWithRelativePath(string path, string currentDir)
		{
			string winPath = path.Replace('/', '\\');
			// A path equal to currentDir, ignoring a trailing backslash and case, becomes ".".
			if (string.Equals(winPath.TrimEnd('\\'), currentDir, StringComparison.CurrentCultureIgnoreCase))
				return ".";

			// A path under currentDir loses that prefix but keeps its own separators. For example,
			// C:/proj/src/a.c with currentDir C:\proj gives src/a.c.
			if (winPath.StartsWith(currentDir + "\\", StringComparison.CurrentCultureIgnoreCase))
				return path.Substring(currentDir.Length + 1);

			return path;
		}
	}
}
