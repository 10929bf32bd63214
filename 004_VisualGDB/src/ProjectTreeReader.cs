using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Makes the code model of an mbed build from the invocations that the command dumper recorded
/// (ProjectFileReader): each compiler call with -c (or -S) compiles its source into the object
/// that -o names; each other call with -o links the objects and archives among its arguments into
/// a target (a .a output is a library). A compiled source that no link took stays among the
/// model's sources. Paths are relative to the project directory.
/// </summary>
internal class ProjectTreeReader
{
	readonly ProjectFileReader _Reader;
	readonly MbedService.MbedProjectHandle _Handle;
	readonly FolderInfo _Folder;

	/// <summary>
	/// The options of GCC and its linker that take the next argument as their value.
	/// </summary>
	static readonly HashSet<string> OptionsWithValue = new HashSet<string>
	{
		"-o", "-I", "-isystem", "-iquote", "-idirafter", "-include", "-imacros", "-D", "-U", "-MF", "-MT", "-MQ", "-x", "-T", "-L", "-l", "-Xlinker", "-Xassembler", "--param", "-u", "-e",
	};

	public ProjectTreeReader(ProjectFileReader reader, MbedService.MbedProjectHandle handle)
	{
		_Reader = reader;
		_Handle = handle;
		_Folder = new FolderInfo(handle.BaseDirectory, PathKind.Absolute);
	}

	/// <summary>
	/// The non-option arguments of a command line (its files), as full paths.
	/// </summary>
	static IEnumerable<string> GetFiles(ProjectFileReader.Invocation invocation)
	{
		var args = invocation.Arguments;
		for (int i = 1; i < args.Length; i++)
		{
			if (OptionsWithValue.Contains(args[i]))
				i++;
			else if (!args[i].StartsWith("-"))
				yield return Path.GetFullPath(Path.Combine(invocation.Directory, args[i]));
		}
	}

	static string GetOutput(ProjectFileReader.Invocation invocation)
	{
		int index = Array.IndexOf(invocation.Arguments, "-o");
		if (index != -1 && index + 1 < invocation.Arguments.Length)
			return Path.GetFullPath(Path.Combine(invocation.Directory, invocation.Arguments[index + 1]));
		var joined = invocation.Arguments.Skip(1).FirstOrDefault(a => a.StartsWith("-o") && a.Length > 2);
		return joined == null ? null : Path.GetFullPath(Path.Combine(invocation.Directory, joined.Substring(2)));
	}

	static bool IsCompilation(ProjectFileReader.Invocation invocation) => invocation.Arguments.Contains("-c") || invocation.Arguments.Contains("-S");

	static bool IsAssemblerSource(string path)
	{
		string extension = Path.GetExtension(path);
		return extension == ".s" || extension == ".S" || extension == ".asm";
	}

	/// <summary>
	/// The code model of the recorded build: its targets with their inputs and link arguments.
	/// </summary>
	public CodeModel2 ReadCodeModel()
	{
		var model = new CodeModel2 { Sources = new List<CodeModel2.SourceFileInfo>() };
		var byObject = new Dictionary<string, CodeModel2.SourceFileInfo>(StringComparer.InvariantCultureIgnoreCase);
		var links = new List<ProjectFileReader.Invocation>();
		foreach (var invocation in _Reader.Invocations)
		{
			if (IsCompilation(invocation))
			{
				string source = GetFiles(invocation).LastOrDefault(f => CMakeProjectModel.IsSourceFile(f) || IsAssemblerSource(f));
				if (source == null)
					continue;
				string objectFile = GetOutput(invocation);
				var info = new CodeModel2.SourceFileInfo(_Folder.GetEntry(source), objectFile == null ? null : _Folder.GetEntry(objectFile), invocation.Arguments.Skip(1));
				if (objectFile != null)
					byObject[objectFile] = info;
				else
					model.Sources.Add(info);
			}
			else if (GetOutput(invocation) != null)
				links.Add(invocation);
		}

		var linked = new HashSet<CodeModel2.SourceFileInfo>();
		foreach (var invocation in links)
		{
			string output = GetOutput(invocation);
			var node = new CodeModel2.ItemTreeNode
			{
				Output = _Folder.GetEntry(output),
				LinkerArguments = invocation.Arguments.Skip(1).ToArray(),
				IsLibrary = output.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase),
			};
			foreach (string file in GetFiles(invocation))
			{
				if (byObject.TryGetValue(file, out var info))
				{
					node.Inputs.Add(new CodeModel2.InputInfo(info));
					linked.Add(info);
				}
			}
			model.Targets[node.Output] = node;
		}

		model.Sources.AddRange(byObject.Values.Where(s => !linked.Contains(s)));
		return model;
	}

	/// <summary>
	/// The main result of the query: the code model with the program (the first target that is no
	/// library) as the primary target, the preprocessor macros of its first source, the program
	/// folder when it is outside the project directory, and the folders that the query's build
	/// (relativeDumpDirectory) and the real build (relativeBuildDirectory) write to.
	/// </summary>
	public ExternalDirectoryResult Read(string relativeBuildDirectory, string relativeDumpDirectory, string frameworkPath)
	{
		var model = ReadCodeModel();
		var result = new ExternalDirectoryResult
		{
			Folder = _Folder,
			CodeModel = model,
			PrimaryTarget = model.Targets.Values.FirstOrDefault(t => !t.IsLibrary),
			RelativeBuildDirectory = relativeBuildDirectory,
			RelativeDumpDirectory = relativeDumpDirectory,
		};

		if (_Folder.GetRelativePath(_Handle.ProjectDirectory).StartsWith(".."))
			result.Directory = _Handle.ProjectDirectory;

		var arguments = result.PrimaryTarget?.Inputs.FirstOrDefault()?.Source?.Arguments ?? new string[0];
		for (int i = 0; i < arguments.Length; i++)
		{
			string definition = null;
			if (arguments[i] == "-D" && i + 1 < arguments.Length)
				definition = arguments[++i];
			else if (arguments[i].StartsWith("-D") && arguments[i].Length > 2)
				definition = arguments[i].Substring(2);
			if (definition == null)
				continue;
			int equals = definition.IndexOf('=');
			if (equals == -1)
				result.Macros[definition] = "1";
			else
				result.Macros[definition.Substring(0, equals)] = definition.Substring(equals + 1);
		}

		return result;
	}
}
