using System;
using System.Collections.Generic;
using CppProjectEngine.Settings;

namespace Dravidor.ProjectSystems.CodeModel.Reconstructed
{
	/// <summary>
	/// An entry of a project's code model: what the code-sense engine must know to parse its
	/// sources (the preprocessor macros among it).
	/// </summary>
	public partial class CodeModelEntry
	{
		/// <summary>
		/// The flags that code sense takes over from a compiler command line; null keeps every
		/// argument.
		/// </summary>
		public readonly CFLAGSFilters Filter;

		/// <summary>
		/// The kept arguments, in their order on the command line, response files expanded.
		/// </summary>
		public readonly List<string> Arguments = new List<string>();

		/// <summary>
		/// The compiler invocations behind the entry, one a build step (a project snapshot lists
		/// the arguments of each).
		/// </summary>
		public readonly List<BuildStep> ExtendedInfo = new List<BuildStep>();

		/// <summary>
		/// The toolchain that builds the entry's files (null where the project does not name one).
		/// </summary>
		public ToolchainInfo Toolchain;

		/// <summary>
		/// Whether the entry's files are compiled as C++ (false: as C).
		/// </summary>
		public bool IsCXX;

		FileConfiguration _Configuration;

		public CodeModelEntry(CFLAGSFilters filter)
		{
			Filter = filter;
		}

		/// <summary>
		/// The include directories, macros and other flags that the entry's files are compiled with
		/// beyond the kept command-line arguments (made on first use).
		/// </summary>
		public FileConfiguration GetConfiguration() => _Configuration ?? (_Configuration = new FileConfiguration());

		/// <summary>
		/// The flags that code sense parses the entry's files with: the kept arguments, then each
		/// include directory ("-I" + path, or "-isystem" and the path for a system directory), each
		/// macro ("-D" + definition) and the other flags.
		/// </summary>
		public string[] GetCompilerFlags()
		{
			var flags = new List<string>(Arguments);
			if (_Configuration != null)
			{
				foreach (var dir in _Configuration.IncludeDirectories)
				{
					if (dir.Kind == FlagKind.SystemIncludeDirectory)
					{
						flags.Add("-isystem");
						flags.Add(dir.Value);
					}
					else
						flags.Add("-I" + dir.Value);
				}
				foreach (var macro in _Configuration.PreprocessorMacros)
					flags.Add("-D" + macro.ToString());
				flags.AddRange(_Configuration.AdditionalFlags);
			}
			return flags.ToArray();
		}

		public class FileConfiguration
		{
			public readonly List<FlagItem> IncludeDirectories = new List<FlagItem>();
			public readonly List<PreprocessorMacro> PreprocessorMacros = new List<PreprocessorMacro>();
			public readonly List<string> AdditionalFlags = new List<string>();
		}

		public enum FlagKind
		{
			IncludeDirectory,
			SystemIncludeDirectory,
		}

		/// <summary>
		/// A flag that names a path (an include directory).
		/// </summary>
		public class FlagItem
		{
			public FlagKind Kind;
			public string Value;
		}

		/// <summary>
		/// Adds the arguments of a compiler command line that the filter keeps (a kept flag that
		/// takes an argument keeps the next one too). An "@file" argument is replaced by the
		/// arguments of the response file, whose text readResponseFile returns for its path.
		/// </summary>
		public void AddArguments(IEnumerable<string> arguments, Func<string, string> readResponseFile)
		{
			bool keepNext = false;
			foreach (var arg in arguments)
			{
				if (keepNext)
				{
					Arguments.Add(arg);
					keepNext = false;
				}
				else if (arg.Length > 1 && arg[0] == '@')
					AddArguments(KeyValueSplitter.SplitArguments(readResponseFile(arg.Substring(1))), readResponseFile);
				else if (Filter == null)
					Arguments.Add(arg);
				else if (!Filter.ShouldSkipFlag(arg, out keepNext))
					Arguments.Add(arg);
				else
					keepNext = false;
			}
		}

		/// <summary>
		/// One compiler invocation: its arguments, the include directories it names (each as the
		/// switch and the full path, e.g. "-I" and "C:\Project\inc") and the macros it defines.
		/// </summary>
		public class BuildStep
		{
			public List<string> CompilerArgs = new List<string>();
			public List<IncludeDirectory> IncludeBaseObjects = new List<IncludeDirectory>();
			public List<PreprocessorMacro> PreprocessorMacros = new List<PreprocessorMacro>();
		}

		public class IncludeDirectory
		{
			public string BaseObject;
			public string BaseObjectFullPath;
		}

		/// <summary>
		/// A macro defined on the command line or built into the compiler: Key is the name,
		/// Value the text it stands for (empty for a macro defined without one).
		/// </summary>
		public class PreprocessorMacro
		{
			public string Key;
			public string Value;

			/// <summary>
			/// Reads a definition as written after -D: "A=B" defines A as B, a bare "A" defines A
			/// with no value. Where spaceSeparates is set, "A B" (a definition as a build tool
			/// reports it) also defines A as B.
			/// </summary>
			public static PreprocessorMacro FromAEqualsBForm(string definition, bool spaceSeparates)
			{
				if (definition == null)
					return null;
				int separator = definition.IndexOf('=');
				if (separator == -1 && spaceSeparates)
					separator = definition.IndexOf(' ');
				if (separator == -1)
					return new PreprocessorMacro { Key = definition.Trim(), Value = "" };
				return new PreprocessorMacro { Key = definition.Substring(0, separator).Trim(), Value = definition.Substring(separator + 1) };
			}

			/// <summary>
			/// The definition as written after -D ("A=B", or "A" when the value is empty).
			/// </summary>
			public override string ToString() => string.IsNullOrEmpty(Value) ? Key : Key + "=" + Value;
		}
	}
}
