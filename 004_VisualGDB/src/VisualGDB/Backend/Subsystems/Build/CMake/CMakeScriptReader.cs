using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// Reads and edits a legacy CMakeLists.txt (or a toolchain file): the common flags
	/// (CMAKE_C_FLAGS, CMAKE_CXX_FLAGS, include_directories, add_definitions, link_directories),
	/// the per-configuration flags (CMAKE_C_FLAGS_DEBUG, ...), the targets (add_executable,
	/// add_library) and their linker flags (target_link_libraries). Statements are parsed and
	/// rewritten with CMakeArgument's parser and StatementWriter, so untouched lines stay as written.
	/// </summary>
	public class CMakeScriptReader : IDisposable
	{
		public struct CommonSettings
		{
			public string CFLAGS, CXXFLAGS;
			public string[] IncludeDirectories;
			public string[] PreprocessorMacros;
			/// <summary>
			/// Space-separated, as link_directories lists them.
			/// </summary>
			public string LibraryDirectories;
		}

		public struct ConfigFlags
		{
			public string CFLAGS, CXXFLAGS;
		}

		public struct TargetSettings
		{
			public string[] LinkerFlags;
		}

		public class Target
		{
			public string Name;
			public bool IsSharedLibrary;
			public CMakeArgument.CMakeCommand Command;
		}

		readonly string _FileName;
		readonly List<string> _Lines;
		List<CMakeArgument.CMakeCommand> _Commands;
		TestFrameworkSettings _TestFramework;
		Func<IEnumerable<string>, Dictionary<string, string>, TestFrameworkSettings, IEnumerable<string>> _PathRewriter;

		/// <summary>
		/// With text null, the file is read (a directory stands for its CMakeLists.txt); a missing
		/// file reads as empty. Save writes back to the same file.
		/// </summary>
		public CMakeScriptReader(string fileName, string text)
		{
			if (fileName != null && Directory.Exists(fileName))
				fileName = Path.Combine(fileName, "CMakeLists.txt");
			_FileName = fileName;
			if (text == null && fileName != null && File.Exists(fileName))
				text = File.ReadAllText(fileName);
			_Lines = (text ?? "").Split('\n').Select(l => l.TrimEnd('\r')).ToList();
			Reparse();
		}

		void Reparse()
		{
			_Commands = CMakeArgument.ParseCommands(_Lines.ToArray());
		}

		IEnumerable<CMakeArgument.CMakeCommand> Commands(string name) => _Commands.Where(c => StringComparer.InvariantCultureIgnoreCase.Equals(c.Name, name));

		CMakeArgument.CMakeCommand FindSet(string variable) => Commands("set").LastOrDefault(c => c.Arguments.Count > 0 && c.Arguments[0].Text == variable);

		string GetVariable(string variable)
		{
			var cmd = FindSet(variable);
			return cmd == null ? null : string.Join(" ", cmd.Arguments.Skip(1).Select(a => a.Text));
		}

		public IEnumerable<string> EnumTargets() => GetTargets().Select(t => t.Name);

		IEnumerable<Target> GetTargets()
		{
			foreach (var cmd in _Commands)
			{
				bool exe = StringComparer.InvariantCultureIgnoreCase.Equals(cmd.Name, "add_executable");
				if ((exe || StringComparer.InvariantCultureIgnoreCase.Equals(cmd.Name, "add_library")) && cmd.Arguments.Count > 0)
					yield return new Target { Name = cmd.Arguments[0].Text, Command = cmd, IsSharedLibrary = !exe && cmd.Arguments.Skip(1).Any(a => a.Text == "SHARED" || a.Text == "MODULE") };
			}
		}

		/// <summary>
		/// A null name gives the first target; an unknown name gives null.
		/// </summary>
		public Target FindTarget(string name) => GetTargets().FirstOrDefault(t => name == null || t.Name == name);

		/// <summary>
		/// The value of set(NAME value ... CACHE type doc). Unless cachedOnly, a plain set(NAME value)
		/// counts too. Null when the variable is not set.
		/// </summary>
		public string GetCacheEntry(string name, bool cachedOnly)
		{
			foreach (var cmd in FindAllSets(name).Reverse())
			{
				var values = cmd.Arguments.Skip(1).Select(a => a.Text).ToList();
				int cache = values.IndexOf("CACHE");
				if (cache >= 0)
					return string.Join(" ", values.Take(cache));
				if (!cachedOnly)
					return string.Join(" ", values);
			}
			return null;
		}

		IEnumerable<CMakeArgument.CMakeCommand> FindAllSets(string variable) => Commands("set").Where(c => c.Arguments.Count > 0 && c.Arguments[0].Text == variable);

		public CommonSettings GetCommonSettings()
		{
			return new CommonSettings
			{
				CFLAGS = GetVariable("CMAKE_C_FLAGS"),
				CXXFLAGS = GetVariable("CMAKE_CXX_FLAGS"),
				IncludeDirectories = Commands("include_directories").SelectMany(c => c.Arguments).Select(a => a.Text).ToArray(),
				PreprocessorMacros = Commands("add_definitions").SelectMany(c => c.Arguments).Select(a => a.Text).Where(a => a.StartsWith("-D")).Select(a => a.Substring(2)).ToArray(),
				LibraryDirectories = string.Join(" ", Commands("link_directories").SelectMany(c => c.Arguments).Select(a => a.Text)),
			};
		}

		public ConfigFlags GetConfigFlags(string configurationType)
		{
			string suffix = "_" + configurationType.ToUpperInvariant();
			return new ConfigFlags { CFLAGS = GetVariable("CMAKE_C_FLAGS" + suffix), CXXFLAGS = GetVariable("CMAKE_CXX_FLAGS" + suffix) };
		}

		/// <summary>
		/// The linker flags given to target_link_libraries for the target (null name: the first one).
		/// </summary>
		public TargetSettings GetTarget(string name)
		{
			var target = FindTarget(name);
			if (target == null)
				return default(TargetSettings);
			return new TargetSettings { LinkerFlags = FindLinkCommand(target.Name)?.Arguments.Skip(1).Select(a => a.Text).ToArray() ?? new string[0] };
		}

		CMakeArgument.CMakeCommand FindLinkCommand(string target) => Commands("target_link_libraries").FirstOrDefault(c => c.Arguments.Count > 0 && c.Arguments[0].Text == target);

		/// <summary>
		/// The targets that the configure step makes, offered for building.
		/// </summary>
		public string[] GetConfigureArgs() => EnumTargets().ToArray();

		/// <summary>
		/// The OUTPUT_NAME given to a target by set_target_properties, or null.
		/// </summary>
		public string ExplicitOutputName
		{
			get
			{
				foreach (var cmd in Commands("set_target_properties"))
				{
					var args = cmd.Arguments.Select(a => a.Text).ToList();
					int i = args.IndexOf("OUTPUT_NAME");
					if (i >= 0 && i + 1 < args.Count)
						return args[i + 1];
				}
				return null;
			}
		}

		/// <summary>
		/// Writes each given group into the script: the common flags, the flags of the given
		/// configuration type and the linker flags of the given target (null: the first one).
		/// An unknown target ID throws. Save writes the result to disk.
		/// </summary>
		public void ApplyOverrides(CommonSettings? common, string configurationType, ConfigFlags config, string targetId, TargetSettings? target)
		{
			if (common.HasValue)
			{
				var c = common.Value;
				SetVariable("CMAKE_C_FLAGS", c.CFLAGS);
				SetVariable("CMAKE_CXX_FLAGS", c.CXXFLAGS);
				ReplaceCommand("include_directories", null, c.IncludeDirectories);
				ReplaceCommand("add_definitions", null, c.PreprocessorMacros?.Select(m => "-D" + m));
				ReplaceCommand("link_directories", null, c.LibraryDirectories?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			}

			if (configurationType != null)
			{
				string suffix = "_" + configurationType.ToUpperInvariant();
				SetVariable("CMAKE_C_FLAGS" + suffix, config.CFLAGS);
				SetVariable("CMAKE_CXX_FLAGS" + suffix, config.CXXFLAGS);
			}

			if (target.HasValue)
			{
				var tg = FindTarget(targetId);
				if (tg == null)
					throw new Exception("Unknown CMake target: " + targetId);
				ReplaceCommand("target_link_libraries", tg.Name, target.Value.LinkerFlags);
			}
		}

		static readonly string[] TargetKeywords = { "WIN32", "MACOSX_BUNDLE", "EXCLUDE_FROM_ALL", "STATIC", "SHARED", "MODULE", "OBJECT" };

		/// <summary>
		/// Makes the given files the target's sources, after its name and keywords (STATIC,
		/// EXCLUDE_FROM_ALL, ...); a file under the script's directory is written relative to it.
		/// </summary>
		public void UpdateSourceFiles(Target target, List<string> sources)
		{
			var tg = FindTarget(target.Name);
			string dir = Path.GetDirectoryName(Path.GetFullPath(_FileName)).Replace('\\', '/').TrimEnd('/') + "/";
			var args = new List<string> { tg.Name };
			args.AddRange(tg.Command.Arguments.Skip(1).Select(a => a.Text).Where(a => TargetKeywords.Contains(a)));
			foreach (var src in sources)
			{
				string path = src.Replace('\\', '/');
				if (path.StartsWith(dir, StringComparison.InvariantCultureIgnoreCase))
					path = path.Substring(dir.Length);
				args.Add(path);
			}
			ReplaceOrAdd(tg.Command, tg.Command.Name, args);
		}

		/// <summary>
		/// Gives the target's C and C++ files the given flags (the language standard) through
		/// target_compile_options; the target's other options stay, an earlier -std= flag goes.
		/// </summary>
		public void WriteTargetSettings(Target target, string cflags, string cxxflags)
		{
			var existing = Commands("target_compile_options").FirstOrDefault(c => c.Arguments.Count > 0 && c.Arguments[0].Text == target.Name);
			var options = existing?.Arguments.Skip(1).Select(a => a.Text).Where(a => a != "PRIVATE" && !a.Contains("-std=")).ToList() ?? new List<string>();
			if (cflags != null)
				options.Add("$<$<COMPILE_LANGUAGE:C>:" + cflags + ">");
			if (cxxflags != null)
				options.Add("$<$<COMPILE_LANGUAGE:CXX>:" + cxxflags + ">");
			ReplaceCommand("target_compile_options", target.Name, options.Count == 0 ? null : new[] { "PRIVATE" }.Concat(options));
		}

		/// <summary>
		/// On Save, the include directories are passed through the rewriter with the script's
		/// variables and the test framework.
		/// </summary>
		public void SetPathRewriter(TestFrameworkSettings testFramework, Func<IEnumerable<string>, Dictionary<string, string>, TestFrameworkSettings, IEnumerable<string>> rewriter)
		{
			_TestFramework = testFramework;
			_PathRewriter = rewriter;
		}

		/// <summary>
		/// Removes the flags that apply to all build types (CMAKE_C_FLAGS, CMAKE_CXX_FLAGS), so that
		/// only the per-configuration and per-target flags stay.
		/// </summary>
		public void DisableDefaultFlags()
		{
			ReplaceCommand("set", "CMAKE_C_FLAGS", null);
			ReplaceCommand("set", "CMAKE_CXX_FLAGS", null);
		}

		public void Save(bool force)
		{
			if (_PathRewriter != null)
			{
				var variables = new Dictionary<string, string>();
				foreach (var cmd in Commands("set").Where(c => c.Arguments.Count > 0))
					variables[cmd.Arguments[0].Text] = string.Join(" ", cmd.Arguments.Skip(1).Select(a => a.Text));
				var dirs = GetCommonSettings().IncludeDirectories;
				ReplaceCommand("include_directories", null, _PathRewriter(dirs, variables, _TestFramework).ToArray());
			}

			string text = string.Join(Environment.NewLine, _Lines);
			if (force || !File.Exists(_FileName) || File.ReadAllText(_FileName) != text)
				File.WriteAllText(_FileName, text);
		}

		void SetVariable(string variable, string value)
		{
			var args = new[] { variable }.Concat(value == null ? new string[0] : new[] { value });
			var existing = FindSet(variable);
			if (existing == null && value == null)
				return;
			ReplaceOrAdd(existing, "set", args);
		}

		/// <summary>
		/// Replaces the arguments of the first command of that name (with that first argument when
		/// key is given) and removes the others; a command with no values is removed.
		/// </summary>
		void ReplaceCommand(string name, string key, IEnumerable<string> values)
		{
			var matching = Commands(name).Where(c => key == null || (c.Arguments.Count > 0 && c.Arguments[0].Text == key)).ToList();
			var list = values?.ToList() ?? new List<string>();
			var args = key == null ? list : new[] { key }.Concat(list).ToList();
			foreach (var extra in matching.Skip(1).OrderByDescending(c => c.StartLine))
				_Lines.RemoveRange(extra.StartLine, extra.EndLine - extra.StartLine + 1);
			Reparse();
			var first = matching.FirstOrDefault() == null ? null : Commands(name).FirstOrDefault(c => key == null || (c.Arguments.Count > 0 && c.Arguments[0].Text == key));
			if (list.Count == 0)
			{
				if (first != null)
				{
					_Lines.RemoveRange(first.StartLine, first.EndLine - first.StartLine + 1);
					Reparse();
				}
				return;
			}
			ReplaceOrAdd(first, name, args);
		}

		void ReplaceOrAdd(CMakeArgument.CMakeCommand existing, string name, IEnumerable<string> args)
		{
			var command = new CMakeArgument.CMakeCommand { Name = existing?.Name ?? name };
			command.Arguments.AddRange(args.Select(a => new CMakeArgument.CMakeArgumentValue(a, true)));
			if (existing != null)
				command.Comments.AddRange(existing.Comments.Where(c => c.ArgumentsBefore <= command.Arguments.Count));
			var writer = new CMakeArgument.StatementWriter(existing?.GetOriginalText());
			writer.Write(command);
			if (existing != null)
			{
				_Lines.RemoveRange(existing.StartLine, existing.EndLine - existing.StartLine + 1);
				_Lines.InsertRange(existing.StartLine, writer.GetLines());
			}
			else
			{
				// New statements go before the first target, so targets see them; a target's own
				// settings go after it.
				var firstTarget = GetTargets().FirstOrDefault();
				int at = name.StartsWith("target_") || firstTarget == null ? _Lines.Count : firstTarget.Command.StartLine;
				if (at == _Lines.Count && _Lines.Count > 0 && _Lines[_Lines.Count - 1] == "")
					at--;
				_Lines.InsertRange(at, writer.GetLines());
			}
			Reparse();
		}

		public void Dispose()
		{
		}
	}
}
