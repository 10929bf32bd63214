/*
 * Provides a base for MSBuild tool tasks that build command lines from item metadata, guided by
 * XML property-rule files. ParseSwitchDefinitions reads each rule file whose data source matches
 * an item type and creates a SmartToolSwitch for each recognized property element.
 * BuildCommandLineForItem asks each switch to format the item's value, or an override, under a
 * FlagFormattingContext, joins the results with the context separator and appends
 * AdditionalOptions. LogErrorFromExceptionEx gives all tasks one way to report exceptions.
 * BuildLogOutputAdapter forwards parsed tool output to the MSBuild log, either directly or through
 * a queue that OutputQueuedMessages drains.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Builder;
using VisualGDB.MSBuild;

namespace Dravidor.Build.Tasks
{
	public abstract class SmartSwitchTask : ToolTask
	{
		public string CommandLineSwitchDefinitionFiles { get; set; } = "";

		public SmartSwitchTask() : base(new System.Resources.ResourceManager("Dravidor.Build.Tasks.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly()))
		{
		}

		/// <summary>
		/// The tool name is returned as the full path.
		/// </summary>
		protected override string GenerateFullPathToTool() { return ToolName; }

		protected bool Canceled { get; private set; }

		public override void Cancel()
		{
			// The flag is set before the base cancels, so derived code that polls Canceled sees
			// it.
			Canceled = true;
			base.Cancel();
		}

		/// <summary>
		/// When switchFiles is null, the ';'-separated CommandLineSwitchDefinitionFiles are used.
		/// Files without a DataSource node, or with a different ItemType, are skipped. A file that
		/// fails to load only logs a warning, and switches added from it before the failure are
		/// kept.
		/// </summary>
		protected SmartToolSwitch[] ParseSwitchDefinitions(string itemType, string[] switchFiles = null)
		{
			List<SmartToolSwitch> result = new List<SmartToolSwitch>();
			if (switchFiles == null)
				switchFiles = this.CommandLineSwitchDefinitionFiles.Split(';');
			foreach (var file in switchFiles)
			{
				if (file == "")
					continue;
				try
				{
					XmlDocument doc = new XmlDocument();
					// With no resolver, the loader does not fetch DTDs or entities that the file
					// refers to.
					doc.XmlResolver = null;
					doc.Load(file);

					var nameMgr = new XmlNamespaceManager(doc.NameTable);
					// Rule files use a default namespace, so the "x" prefix must be bound to it
					// for the XPath queries to match.
					nameMgr.AddNamespace("x", doc.DocumentElement.NamespaceURI);

					var node = doc.SelectSingleNode("x:Rule/x:Rule.DataSource/x:DataSource", nameMgr);
					if (node == null)
						continue;
					if (node.Attributes["ItemType"]?.Value != itemType)
						continue;

					// Root-level prefix that goes in front of every switch, for example "-".
					string switchPrefix = doc.DocumentElement.Attributes["SwitchPrefix"]?.Value ?? "";

					foreach (var ch in doc.DocumentElement.SelectNodes("*"))
					{
						var element = ch as XmlElement;
						if (element?.Attributes == null)
							continue;
						string name = element.Attributes["Name"]?.Value;
						if (name == null)
							continue;
						if (element?.Name == "StringListProperty")
						{
							string sswitch = element.Attributes["Switch"]?.Value;
							string subtype = element.Attributes["Subtype"]?.Value;
							// The prefix is added only when Switch is non-empty. Otherwise the
							// values are emitted bare. SwitchPrefix "-" and Switch "I " give "-I
							// ".
							result.Add(new SmartToolSwitch.StringList(name, string.IsNullOrEmpty(sswitch) ? "" : (switchPrefix + sswitch), subtype == "folder" || subtype == "file"));
						}
						else if (element?.Name == "EnumProperty")
						{
							// Enum values that lack a Name or a Switch are dropped. The query is
							// lazy, but the Enum constructor consumes it right away.
							var enumValues = (from XmlElement el in element.SelectNodes("x:EnumValue", nameMgr) where el.Attributes != null select new KeyValuePair<string, string>(el.Attributes["Name"]?.Value, el.Attributes["Switch"]?.Value)).Where(kv => kv.Key != null && kv.Value != null);
							result.Add(new SmartToolSwitch.Enum(name, switchPrefix, enumValues));
						}
						else if (element?.Name == "BoolProperty")
						{
							var sswitch = element.Attributes["Switch"]?.Value;
							var reverseSwitch = element.Attributes["ReverseSwitch"]?.Value;
							// A BoolProperty with neither switch adds nothing.
							if (sswitch != null || reverseSwitch != null)
								result.Add(new SmartToolSwitch.Boolean(name, switchPrefix, sswitch, reverseSwitch));
						}
						else if (element?.Name == "StringProperty")
						{
							var sswitch = element.Attributes["Switch"]?.Value;
							var subtype = element.Attributes["Subtype"]?.Value;
							if (sswitch != null)
								result.Add(new SmartToolSwitch.String(name, switchPrefix, sswitch, subtype == "folder" || subtype == "file"));
						}
					}
				}
				catch (Exception ex)
				{
					OutputException(ex, true);
				}
			}
			return result.ToArray();
		}

		protected virtual void OutputException(Exception ex, bool isWarning)
		{
			if (isWarning)
				Log.LogWarningFromException(ex);
			else
				LogErrorFromExceptionEx(Log, ex);
		}

		/// <summary>
		/// In the default value every flag is false and every string is null. Callers treat a null
		/// Separator as a single space.
		/// </summary>
		public struct FlagFormattingContext
		{
			public bool MakeAbsoluteLocalPaths;
			public string Separator;
			public string BaseDirectory;
			public bool DoNotInsertQuotesForPathsWithSpaces;
			public bool ConvertIARSwitchesToClang;
			public SpecialFlagMode SpecialMode;

			/// <summary>
			/// Sysroot-relative paths that start with "=" pass through unchanged. With
			/// BaseDirectory "C:\p", the path "inc dir" becomes "C:\p\inc dir", is then quoted, and
			/// comes out as "\"C:/p/inc dir\"" once the backslashes are turned into forward
			/// slashes.
			/// </summary>
			public string TransformPath(string path)
			{
				if (path.StartsWith("="))
					return path;
				if (MakeAbsoluteLocalPaths && BaseDirectory != null)
					path = Path.GetFullPath(Path.Combine(BaseDirectory, path.Trim('"')));
				if (!DoNotInsertQuotesForPathsWithSpaces && path.Contains(" ") && !path.StartsWith("\""))
					path = "\"" + path + "\"";
				return path.Replace('\\', '/');
			}
		}

		public enum SpecialFlagMode
		{
			None,
			IARAssembler,
			IARCompiler,
			CXSTM8,
			CXSTM8Preprocessor
		}

		protected abstract class SmartToolSwitch
		{
			public readonly string Name;

			public abstract string ToCommandLineArgs(string value, FlagFormattingContext ctx = default(FlagFormattingContext));

			public SmartToolSwitch(string name) { Name = name; }

			protected string TransformPath(string path, bool isPath, FlagFormattingContext ctx)
			{
				// Null values and values that are not paths are returned unchanged.
				if (path == null || !isPath)
					return path;
				return ctx.TransformPath(path);
			}

			public override string ToString() { return Name; }

			public class StringList : SmartToolSwitch
			{
				bool _IsPath;
				readonly string _Prefix;

				public StringList(string name, string prefix, bool isPath) : base(name)
				{
					_Prefix = prefix;
					_IsPath = isPath;
				}

				/// <summary>
				/// Splits the value on ';' and emits one prefixed entry per non-empty item, joined
				/// with the separator.
				/// </summary>
				public override string ToCommandLineArgs(string value, FlagFormattingContext ctx)
				{
					if (string.IsNullOrEmpty(value))
						return null;

					string separator = ctx.Separator ?? " ";

					string prefix = _Prefix;

					// Clang takes defines and include paths with no space, so "-I " followed by
					// "foo" becomes "-Ifoo".
					if (ctx.ConvertIARSwitchesToClang)
						switch (prefix)
						{
							case "--preinclude ":
								prefix = "-include ";
								break;
							case "-D ":
							case "-I ":
								prefix = prefix.TrimEnd(' ');
								break;
						}

					if (ctx.SpecialMode == SpecialFlagMode.IARCompiler || ctx.SpecialMode == SpecialFlagMode.IARAssembler)
					{
						switch (prefix)
						{
							case "-D ":
							case "-I ":
								prefix = prefix.TrimEnd(' ');
								break;
						}
					}

					// A prefix with a trailing space is two tokens, so the space becomes the
					// separator: "-I " with a newline separator becomes "-I" plus a newline.
					if (prefix.EndsWith(" ") && separator != " ")
						prefix = prefix.TrimEnd(' ') + separator;

					// Defines that contain quotes are wrapped whole. In GNU mode A="x" becomes
					// '-DA="x"'. In IAR and CXSTM8 modes the inner quotes are backslash-escaped
					// and the entry is double-quoted. When DoNotInsertQuotesForPathsWithSpaces is
					// set, this step is skipped and the general join below is used.
					if (prefix == "-D" || prefix == "-d")
					{
						if (!ctx.DoNotInsertQuotesForPathsWithSpaces)
							return string.Join(separator, value.Split(';').Where(v => v.Length > 0).Select(s => EscapeQuotesIfNeeded(prefix + TransformPath(s.Trim(), _IsPath, ctx), ctx.SpecialMode))); //Do not switch prefix in case of defines, otherwise we may get excessive white spaces in front of some defines
					}
					return string.Join(separator, value.Split(';').Where(v => v.Length > 0).Select(s => PrependPrefix(prefix, TransformPath(s.Trim(), _IsPath, ctx), ctx.SpecialMode)));
				}

				string PrependPrefix(string prefix, string value, SpecialFlagMode mode)
				{
					// For the IAR assembler the opening quote is moved in front of the prefix:
					// prefix "-I" and value "\"C:/a b\"" give "\"-IC:/a b\"".
					if (mode == SpecialFlagMode.IARAssembler && value.Length > 0 && value[0] == '"')
						return "\"" + prefix + value.Substring(1);
					return prefix + value;
				}

				string EscapeQuotesIfNeeded(string str, SpecialFlagMode mode)
				{
					if (str.Contains("\""))
						if (mode == SpecialFlagMode.IARAssembler || mode == SpecialFlagMode.IARCompiler || mode == SpecialFlagMode.CXSTM8 || mode == SpecialFlagMode.CXSTM8Preprocessor)
							str = "\"" + str.Replace("\"", "\\\"") + "\"";
						else
							str = '\'' + str + '\'';
					return str;
				}
			}

			public class Enum : SmartToolSwitch
			{
				string _SwitchPrefix;
				public Dictionary<string, string> _ValueToSwitchMap = new Dictionary<string, string>();

				public Enum(string name, string switchPrefix, IEnumerable<KeyValuePair<string, string>> valueToSwitchMap) : base(name)
				{
					foreach (var kv in valueToSwitchMap)
						_ValueToSwitchMap[kv.Key] = kv.Value;
					_SwitchPrefix = switchPrefix;
				}

				public override string ToCommandLineArgs(string value, FlagFormattingContext ctx)
				{
					// Spaces inside the mapped switch are replaced with the separator. For the
					// CXSTM8 preprocessor, "+split" becomes "-d__OPT_PSPLIT__".
					if (_ValueToSwitchMap.TryGetValue(value, out string sswitch) && !string.IsNullOrEmpty(sswitch))
					{
						if (ctx.Separator != " " && ctx.Separator != null)
							sswitch = sswitch.Replace(" ", ctx.Separator);
						if (ctx.SpecialMode == SpecialFlagMode.CXSTM8Preprocessor)
							if (sswitch.StartsWith("+"))
								sswitch = "-d__OPT_P" + sswitch.Substring(1).ToUpper() + "__";
						return _SwitchPrefix + sswitch;
					}
					// A value that is not in the map but starts with "-" is emitted verbatim. Any
					// other value produces no switch.
					if (value.StartsWith("-"))//we have a manual/custom flag
						return value;
					return null;
				}
			}

			public class Boolean : SmartToolSwitch
			{
				string _ValueForTrue, _ValueForFalse;
				string _SwitchPrefix;

				public Boolean(string name, string switchPrefix, string valueForTrue, string valueForFalse) : base(name)
				{
					_SwitchPrefix = switchPrefix;
					_ValueForTrue = valueForTrue;
					_ValueForFalse = valueForFalse;
				}

				public override string ToCommandLineArgs(string value, FlagFormattingContext ctx)
				{
					// Values that bool.TryParse rejects produce nothing, and so does an empty
					// switch for the chosen state.
					if (string.IsNullOrEmpty(value) || !bool.TryParse(value, out bool boolVal))
						return null;
					string item = boolVal ? _ValueForTrue : _ValueForFalse;
					if (string.IsNullOrEmpty(item))
						return null;
					if (ctx.SpecialMode == SpecialFlagMode.CXSTM8Preprocessor)
						if (item.StartsWith("+"))
							item = "-d__OPT_P" + item.Substring(1).ToUpper() + "__";

					return _SwitchPrefix + item;
				}
			}

			public class String : SmartToolSwitch
			{
				string _Prefix;
				object _SwitchPrefix;
				bool _IsPath;

				public String(string name, string switchPrefix, string prefix, bool isPath) : base(name)
				{
					_SwitchPrefix = switchPrefix;
					this._Prefix = prefix;
					this._IsPath = isPath;
				}

				public override string ToCommandLineArgs(string value, FlagFormattingContext ctx = default(FlagFormattingContext))
				{
					if (string.IsNullOrEmpty(value))
						return null;
					string separator = ctx.Separator ?? " ";

					string prefix = _Prefix;
					if (prefix.EndsWith(" ") && separator != " ")
						prefix = prefix.TrimEnd(' ') + separator;

					// SwitchPrefix is added only together with a non-empty switch prefix.
					// Otherwise the value alone is emitted.
					if (!string.IsNullOrEmpty(prefix))
						return _SwitchPrefix?.ToString() + prefix + TransformPath(value, _IsPath, ctx);
					return TransformPath(value, _IsPath, ctx);
				}
			}
		}

		protected static string BuildCommandLineForItem(BuildHelper helper, SmartToolSwitch[] switches, ITaskItem item, Dictionary<string, string> switchOverride = null, FlagFormattingContext ctx = new FlagFormattingContext(), string toolchainDir = null)
		{
			var sb = new StringBuilder();
			string separator = ctx.Separator ?? " ";
			foreach (var sw in switches)
			{
				string val = null;
				// An override for the switch name takes precedence over the item's metadata.
				if (switchOverride?.TryGetValue(sw.Name, out val) != true)
					val = item.GetMetadata(sw.Name);
				// Values containing "$$" are expanded through the helper when one is given.
				if (val.Contains("$$") && helper != null)
					val = helper.ExpandUserVariables(val);
				var cmdLine = sw.ToCommandLineArgs(val, ctx);
				if (!string.IsNullOrEmpty(cmdLine))
				{
					// Substitutes the value token by token. If toolchainDir contains spaces, each
					// token that now contains a space is quoted: with "C:/My Tools",
					// "-B$(ToolchainDir)/bin" becomes "\"-BC:/My Tools/bin\"".
					if (toolchainDir != null && cmdLine.IndexOf('$') != -1 && cmdLine.Contains("$(ToolchainDir)"))
					{
						var splittedCmdLine = cmdLine.Split(' ');
						for (int i = 0; i < splittedCmdLine.Length; i++)
						{
							splittedCmdLine[i] = splittedCmdLine[i].Replace("$(ToolchainDir)", toolchainDir);

							if (toolchainDir.Contains(" ") && splittedCmdLine[i].Contains(" ") && !splittedCmdLine[i].Contains("\""))
								splittedCmdLine[i] = "\"" + splittedCmdLine[i] + "\"";
						}
						cmdLine = string.Join(" ", splittedCmdLine);
					}

					// The IAR assembler gets "--cpu X" in place of "--cpu=X". Every '=' in the
					// switch is replaced.
					if (ctx.SpecialMode == SpecialFlagMode.IARAssembler)
						if (cmdLine.StartsWith("--cpu=") || cmdLine.StartsWith("--fpu="))
							cmdLine = cmdLine.Replace('=', ' ');

					if (sb.Length > 0)
						sb.Append(separator);
					sb.Append(cmdLine);
				}
			}
			// Free-form options always come last, after every generated switch.
			string options = item.GetMetadata("AdditionalOptions");
			if (!string.IsNullOrEmpty(options))
			{
				if (sb.Length > 0)
					sb.Append(separator);
				if (separator != " ")
					options = options.Replace(" ", separator); //base class performs tokenization by splitting the command line by spaces.
				sb.Append(options);
			}
			return sb.ToString();
		}

		private static void LogBuildNumber(TaskLoggingHelper log) { log.LogMessage(MessageImportance.Normal, BuildHelper.ProductVersionString); }

		private static string ExtractOffsetsFromStackTrace(Exception ex)
		{
			var trace = new StackTrace(ex);
			// A frame of generated or native code has no method (and an empty trace no frames);
			// the offsets must not fail the report of the exception itself.
			return string.Join(", ", (trace.GetFrames() ?? new StackFrame[0]).Select(f => string.Format("{0}.{1}:{2}", f.GetMethod()?.DeclaringType?.FullName, f.GetMethod()?.Name, f.GetILOffset())).ToArray());
		}

		/// <summary>
		/// TargetInvocationException wrappers are unwrapped only to classify the error. A
		/// BuildFailedException is skipped when errors were already reported, and tool failures log
		/// just their message. Any other exception gets a full dump: version, type, text, IL
		/// offsets, chained inner exceptions, and then the original exception.
		/// </summary>
		public static void LogErrorFromExceptionEx(TaskLoggingHelper log, Exception ex, bool errorsReportedInThisBuild = false)
		{
			//Manually unpacking TargetInvocationExceptions
			Exception rawEx = ex;
			while (rawEx is System.Reflection.TargetInvocationException)
				rawEx = rawEx.InnerException;

			if (rawEx is BuildHelper.BuildFailedException)
			{
				if (errorsReportedInThisBuild)
					return;
				log.LogError(rawEx.Message);
			}
			else if (rawEx is VisualGDBTask.ToolFailedException)
				log.LogError(rawEx.Message);
			else
			{
				// A failure to log the version must not stop the exception from being reported.
				try
				{
					LogBuildNumber(log);
				}
				catch
				{
				}
				log.LogMessage(MessageImportance.High, ex.GetType().FullName);
				log.LogMessage(MessageImportance.High, ex.ToString());

				log.LogMessage(MessageImportance.High, "trace=[" + ExtractOffsetsFromStackTrace(ex) + "]");
				if (ex is System.Reflection.TargetInvocationException tie)
				{
					var inner = tie.InnerException;
					while (inner != null)
					{
						log.LogMessage(MessageImportance.High, "---Inner exception---");
						log.LogMessage(MessageImportance.High, inner.ToString());
						log.LogMessage(MessageImportance.High, "trace=[" + ExtractOffsetsFromStackTrace(inner) + "]");
						inner = (inner as System.Reflection.TargetInvocationException)?.InnerException;
					}
				}

				log.LogErrorFromException(ex);
			}
		}
	}

	/// <summary>
	/// In None mode messages are logged at once on the calling thread. In the other modes they are
	/// queued under a lock. Blocking mode adds a semaphore that is released once per message, and
	/// OutputQueuedMessages waits on it before draining.
	/// </summary>
	class BuildLogOutputAdapter : ISimpleFormattedBuildLogLineSink, IDisposable
	{
		readonly int _MainThread;
		private TaskLoggingHelper _Log;
		private Queue<SimpleBuildMessage> _Queue;
		private System.Threading.Semaphore _OutputSemaphore;
		public BuildLogOutputAdapter(TaskLoggingHelper log, MessageQueueingMode mode = MessageQueueingMode.None)
		{
			_MainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
			_Log = log;
			if (mode != MessageQueueingMode.None)
				_Queue = new Queue<SimpleBuildMessage>();
			if (mode == MessageQueueingMode.Blocking)
				_OutputSemaphore = new System.Threading.Semaphore(0, int.MaxValue);
		}

		public void OutputBuildMessage(SimpleBuildMessage msg)
		{
			if (_Queue != null)
			{
				lock (_Queue)
					_Queue.Enqueue(msg);
				_OutputSemaphore?.Release();
			}
			else
				DoLogParsedMessage(msg);
		}

		/// <summary>
		/// Set when an error message with text has been logged. It can be passed to
		/// LogErrorFromExceptionEx to suppress a duplicate build-failed error.
		/// </summary>
		public bool ErrorsReported { get; private set; }

		public void OutputQueuedMessages()
		{
			// Each call waits for one release and then drains everything queued so far.
			_OutputSemaphore?.WaitOne();
			lock (_Queue)
				while (_Queue.Count > 0)
					DoLogParsedMessage(_Queue.Dequeue());
		}

		private void DoLogParsedMessage(SimpleBuildMessage parsedMsg)
		{
			if (!string.IsNullOrEmpty(parsedMsg.EffectiveMessage))
				switch (parsedMsg.Type)
				{
					case SimpleBuildMessageType.Error:
						ErrorsReported = true;
						_Log.LogError("", "", "", parsedMsg.File, parsedMsg.Line, parsedMsg.Column, 0, 0, parsedMsg.EffectiveMessage);
						return;
					case SimpleBuildMessageType.Warning:
						_Log.LogWarning("", "", "", parsedMsg.File, parsedMsg.Line, parsedMsg.Column, 0, 0, parsedMsg.EffectiveMessage);
						return;
				}
			// Messages that are neither errors nor warnings, or that have no effective text, are
			// logged as raw lines at high importance.
			_Log.LogMessage(MessageImportance.High, parsedMsg.RawLine);
		}

		internal void ReleaseSemaphore()
		{
            // Wakes a waiting OutputQueuedMessages call without queuing a message.
            _OutputSemaphore?.Release();
		}

        public void Dispose()
        {
			_OutputSemaphore?.Dispose();
        }
	}
}
