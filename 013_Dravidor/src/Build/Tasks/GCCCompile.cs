using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using FenteRel;

namespace Dravidor.Build.Tasks
{
	/// <summary>
	/// Compiles each source to the object its ObjectFileName names, with the flags of the
	/// ClCompile rule files, and records each source, its object and the headers it read (from the
	/// compiler's dependency file) for the fast up-to-date check. Also holds what the compile step
	/// shares with the link and include-directory tasks: the kind of toolchain the tools belong
	/// to, how each kind takes a response file, and the form of a Windows path.
	/// </summary>
	public class GCCCompile : VisualGDBSimpleTask
	{
		public enum ToolSubtype
		{
			GNU,
			KeilOther,
			IAR,
			CXSTM8,
		}

		/// <summary>
		/// GNU tools and armclang read "@file", the Keil linker "--via file", IAR tools "-f file";
		/// the Cosmic tools take no response file, so "-" has the arguments passed inline.
		/// </summary>
		public static string GetResponseFilePrefix(ToolSubtype subtype)
		{
			switch (subtype)
			{
				case ToolSubtype.KeilOther:
					return "--via ";
				case ToolSubtype.IAR:
					return "-f ";
				case ToolSubtype.CXSTM8:
					return "-";
				default:
					return "@";
			}
		}

		/// <summary>
		/// "C:\dir", "c:/dir" and "\\server\share" are Windows paths; "/usr/include" and "inc" are
		/// not.
		/// </summary>
		public static bool IsWin32StylePath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;
			if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
				return true;
			return path.StartsWith("\\\\");
		}

		[Required]
		public string CC { get; set; }
		[Required]
		public ITaskItem[] Sources { get; set; }

		protected override string ToolName => ToolchainPrefix + CC;

		protected override FastDependencyDatabase.DependencyRecordSource DependencyRecordType => FastDependencyDatabase.DependencyRecordSource.Compiler;

		ToolSubtype Subtype
		{
			get
			{
				switch (ToolchainSubtype)
				{
					case VisualGDBTask.KnownToolchainSubtype.ARMCC:
					case VisualGDBTask.KnownToolchainSubtype.ARMClang:
						return ToolSubtype.KeilOther;
					case VisualGDBTask.KnownToolchainSubtype.IAR:
						return ToolSubtype.IAR;
					case VisualGDBTask.KnownToolchainSubtype.CXSTM8:
						return ToolSubtype.CXSTM8;
					default:
						return ToolSubtype.GNU;
				}
			}
		}

		readonly List<string> _DependencyFiles = new List<string>();

		static string RelativeToProject(string path) => (Path.IsPathRooted(path) ? GetRelativeFilePath(Environment.CurrentDirectory, path) : path).Replace('\\', '/');

		/// <summary>
		/// The dependency file (-MD) of an object's last compile names the source and every header
		/// it read, after the object's rule target ("obj/a.o:"). A header gone since is left out: a
		/// source that still includes it fails to compile, one that does not has changed.
		/// </summary>
		static IEnumerable<string> ReadDependencyFile(string file) => File.Exists(file) ? TokenFileReader.ReadTokens(file).Where(t => !t.EndsWith(":") && File.Exists(t)) : new string[0];

		protected override SimpleToolInvocation[] BuildInvocations()
		{
			var switches = ParseSwitchDefinitions("ClCompile");
			string prefix = BuildToolchainSpecificFlagsPrefix();
			var invocations = new List<SimpleToolInvocation>();
			foreach (var source in Sources)
			{
				string objectFile = source.GetMetadata("ObjectFileName");
				if (string.IsNullOrEmpty(objectFile))
					throw new Exception("ObjectFileName not set for " + source.ItemSpec);
				string sourceFile = RelativeToProject(source.ItemSpec);
				objectFile = RelativeToProject(objectFile);
				string dependencyFile = ChangeExtension(objectFile, ".d");
				_DependencyFiles.Add(dependencyFile);

				string args = prefix + BuildCommandLineForItem(_BuildHelper, switches, source) + " -c " + MakeGNUSafePath(sourceFile) + " -o " + MakeGNUSafePath(objectFile) + " -MD -MF " + MakeGNUSafePath(dependencyFile);
				var dependencies = new[] { sourceFile }.Concat(ReadDependencyFile(dependencyFile)).Distinct();
				invocations.Add(new SimpleToolInvocation(args.Trim(), objectFile, ChangeExtension(objectFile, ".gcc.rsp"), dependencies, GetResponseFilePrefix(Subtype), SuppressRSPFiles));
			}
			return invocations.ToArray();
		}

		protected override void DoExecuteOrThrow(string tool)
		{
			base.DoExecuteOrThrow(tool);
			// The headers that this build's compiles read are known only now.
			if (DependencyDatabase != null)
				foreach (var header in _DependencyFiles.SelectMany(ReadDependencyFile))
					DependencyDatabase.AddRecord(Path.GetFullPath(header), File.GetLastWriteTime(header));
		}

		protected override string GetPreInvocationMessage(SimpleToolInvocation inv)
		{
			return "Compiling " + inv.Dependencies[0] + "...";
		}
	}
}
