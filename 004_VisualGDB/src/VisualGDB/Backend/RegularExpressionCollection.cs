using System;
using System.IO;
using System.Reflection;
using CppEngine.BuildMessageParsers;
using BSPEngine;
using MeldeTia;

namespace VisualGDB.Backend
{
	/// <summary>
	/// The program's regular expressions, read from RegularExpressions.xml beside the core.
	/// </summary>
	public class RegularExpressionCollection : CppRegularExpressionCollection
	{
		public const string FileName = "RegularExpressions.xml";

		public GDBRegexes GDB = new GDBRegexes();
		public ToolchainTesterRegexes ToolchainTester = new ToolchainTesterRegexes();
		public AndroidRegexes Android = new AndroidRegexes();

		public class GDBRegexes
		{
			/// <summary>
			/// Commands whose arguments depend on the target, so that GDB cannot complete them.
			/// </summary>
			public string[] NonCompletableCommands;

			/// <summary>
			/// The expressions a GDB session reads its output with (see RegexPatterns for the groups).
			/// </summary>
			public SerializableRegex GDBVersion;
			public SerializableRegex LLDBVersion;
			public SerializableRegex LLDBMIVersion;
			public SerializableRegex ContextCheck;
			public SerializableRegex ConsolePrompt;
			public SerializableRegex TargetEntryPoint;
			public SerializableRegex TargetEntryPointAddress;
			public SerializableRegex TargetProcessID;
			public SerializableRegex DisassemblyFunctionHeader;
			public SerializableRegex DisassemblyInstructionLine;
			/// <summary>
			/// GDB's text about a signal that stopped the program: the signal's name in group 1
			/// (016's ExceptionEvent).
			/// </summary>
			public SerializableRegex SignalReceived;
			/// <summary>
			/// The signals that breakpoints raise, which are not reported as exceptions.
			/// </summary>
			public SerializableRegex BreakpointSignal;
			/// <summary>
			/// A command typed in the GDB session window that resumes the program (continue, step,
			/// next, finish, ...): the window records it as the last resume command instead of
			/// running it itself.
			/// </summary>
			public SerializableRegex ResumingCommand;
		}

		/// <summary>
		/// The name of the folder beside the core where .gdbworkaround files override the built-in
		/// workaround database.
		/// </summary>
		public const string GDBWorkaroundFolder = "GDBWorkarounds";

		/// <summary>
		/// The expressions of the collection's GDB section, as a GDB session takes them.
		/// </summary>
		public static RegexPatterns BuildGDBSessionProfile()
		{
			var gdb = Instance.GDB ?? new GDBRegexes();
			return new RegexPatterns
			{
				LldbVersionRegex = gdb.GDBVersion,
				LldbVersionAltRegex = gdb.LLDBMIVersion,
				GdbVersionRegex = gdb.LLDBVersion,
				ContextCheckRegex = gdb.ContextCheck,
				ConsolePrefixRegex = gdb.ConsolePrompt,
				regexTargetEntryPoint = gdb.TargetEntryPoint,
				regexTargetEntryPointAddr = gdb.TargetEntryPointAddress,
				regexTargetProcessID = gdb.TargetProcessID,
				FunctionHeader = gdb.DisassemblyFunctionHeader,
				InstructionLine = gdb.DisassemblyInstructionLine,
				WorkaroundDirectory = Path.Combine(AppHost.InstallDirectory, GDBWorkaroundFolder),
			};
		}

		/// <summary>
		/// Read from the output of "tool -v": the version in group 2, the target in group 1.
		/// </summary>
		public class ToolchainTesterRegexes
		{
			public SerializableRegex GCCVersion;
			public SerializableRegex GCCTarget;
			public SerializableRegex GDBVersion;
			public SerializableRegex GDBTarget;
			public SerializableRegex GNUMakeVersion;
		}

		public class AndroidRegexes
		{
			/// <summary>
			/// A line of "logcat -v threadtime" (LogcatControl): date, time, PID, TID, level, tag and
			/// message in groups 1 to 7.
			/// </summary>
			public SerializableRegex LogcatLine;
			/// <summary>
			/// The logcat report of the gdbserver launcher built into an app (AndroidLauncher's
			/// GdbServerLauncherClient), after the session's divider: the app's PID in group 1 and
			/// the port it takes the control block on in group 2 (launchers of protocol version 1).
			/// </summary>
			public SerializableRegex GDBServerLaunchedManually;
			/// <summary>
			/// The same report of later launchers: PID, control port and protocol version in groups
			/// 1 to 3.
			/// </summary>
			public SerializableRegex GDBServerLaunchedManually2;
		}

		static RegularExpressionCollection _Instance;
		static readonly object _Lock = new object();

		public static RegularExpressionCollection Instance
		{
			get
			{
				lock (_Lock)
				{
					if (_Instance == null)
						_Instance = XmlTools.LoadObject<RegularExpressionCollection>(Path.Combine(AppHost.InstallDirectory, FileName));
					return _Instance;
				}
			}
		}

		/// <summary>
		/// From now on, the time that each expression of the collection takes is added up in the
		/// profiler.
		/// </summary>
		public void AttachProfiler(RegexProfiler profiler)
		{
			AttachProfiler(this, profiler);
		}

		static void AttachProfiler(object obj, RegexProfiler profiler)
		{
			if (obj == null)
				return;
			foreach (var field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				var value = field.GetValue(obj);
				if (value is SerializableRegex regex)
					regex.Profiler = profiler;
				else if (value != null && field.FieldType.IsClass && field.FieldType != typeof(string) && !field.FieldType.IsArray)
					AttachProfiler(value, profiler);
			}
		}
	}
}
