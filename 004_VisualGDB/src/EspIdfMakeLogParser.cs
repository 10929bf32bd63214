using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Reads the code model of a make-built ESP-IDF project from the output of its code-model query
/// (EspIdfProject's StartCodeModelQuery): three "VisualGDB: Name=value" lines naming the query's
/// temporary build directory, the project's normal build directory and the ESP-IDF root, then the
/// commands that "make -n -k" prints while ESP-IDF's make builds each component in its own build
/// subdirectory (make -C that directory -f component_wrapper.mk COMPONENT_MAKEFILE=...). A compiler
/// command with -c is a source file compiled into an object; an archiver command is a component's
/// library, made of the sources of its objects and recorded with the component's folder (the one
/// holding its component.mk); a compiler command without -c links an executable, whose record
/// lists the component libraries it links (-L directories with -l names, or the archives named
/// directly); the echoed esptool write_flash command gives the images that programming the device
/// writes. Paths in the temporary build directory are given as those in the normal one, so that
/// the targets name the files that the real build makes.
/// </summary>
internal class EspIdfMakeLogParser
{
	const string PseudoLinePrefix = "VisualGDB: ";

	static readonly Regex DirectoryChange = new Regex(@"^\S*make(\.exe)?(\[\d+\])?: (Entering|Leaving) directory [`'""](.*)['""]$", RegexOptions.IgnoreCase);

	string _TemporaryBuildDir, _NormalBuildDir;

	readonly Stack<string> _Directories = new Stack<string>();

	/// <summary>
	/// The compiled sources by the full path of their object files.
	/// </summary>
	readonly Dictionary<string, CodeModel2.SourceFileInfo> _Objects = new Dictionary<string, CodeModel2.SourceFileInfo>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// The components' folders by their build directories (make -C).
	/// </summary>
	readonly Dictionary<string, string> _ComponentDirectories = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

	FolderInfo _Root;

	public EspIdfGroup Parse(IEnumerable<string> lines)
	{
		var result = new EspIdfGroup { CodeModel = new CodeModel2() };
		var links = new List<KeyValuePair<CodeModel2.ItemTreeNode, List<string>>>();

		foreach (string rawLine in lines ?? new string[0])
		{
			string line = rawLine?.Trim();
			if (string.IsNullOrEmpty(line))
				continue;

			if (line.StartsWith(PseudoLinePrefix))
			{
				ParsePseudoLine(line.Substring(PseudoLinePrefix.Length), result);
				continue;
			}

			var change = DirectoryChange.Match(line);
			if (change.Success)
			{
				if (change.Groups[3].Value.Equals("Entering", StringComparison.InvariantCultureIgnoreCase))
					_Directories.Push(change.Groups[4].Value);
				else if (_Directories.Count > 0)
					_Directories.Pop();
				continue;
			}

			var args = KeyValueSplitter.SplitArguments(line).Select(KeyValueSplitter.UnescapeArgument).ToList();
			if (args.Count < 2)
				continue;

			// The line that tells how to program the device (echoed by the build): the last one
			// counts.
			int writeFlash = args.IndexOf("write_flash");
			if (writeFlash > 0)
			{
				result.FlashArguments = ParseFlashArguments(args, writeFlash);
				continue;
			}

			string tool = Path.GetFileNameWithoutExtension(args[0].Replace('\\', '/').Split('/').Last()).ToLower();
			if (tool == "make" || tool.EndsWith("-make"))
				ParseSubMake(args);
			else if (tool == "ar" || tool.EndsWith("-ar"))
				ParseArchive(args, result);
			else if (tool.EndsWith("gcc") || tool.EndsWith("g++") || tool == "cc" || tool == "c++")
			{
				if (args.Contains("-c"))
					ParseCompilation(args);
				else
				{
					var executable = ParseLink(args, result);
					if (executable != null)
						links.Add(new KeyValuePair<CodeModel2.ItemTreeNode, List<string>>(executable, args));
				}
			}
		}

		// The libraries that a link names are looked up once every archive has been read.
		foreach (var link in links)
			((ElfRecord)link.Key.Source).Components = FindLinkedLibraries(link.Value, result.CodeModel).ToArray();

		result.Folder = GetRoot();
		return result;
	}

	void ParsePseudoLine(string text, EspIdfGroup result)
	{
		int split = text.IndexOf('=');
		if (split < 0)
			return;
		string name = text.Substring(0, split), value = text.Substring(split + 1).TrimEnd('/', '\\');
		switch (name)
		{
			case "TemporaryBuildDir":
				_TemporaryBuildDir = value;
				break;
			case "NormalBuildDir":
				_NormalBuildDir = value;
				break;
			case "ESPIDFRoot":
				result.IdfRoot = new FolderInfo(value, PathKind.Directory);
				break;
		}
	}

	/// <summary>
	/// make -C (build directory) ... COMPONENT_MAKEFILE=(folder)/component.mk: the build of one
	/// component.
	/// </summary>
	void ParseSubMake(List<string> args)
	{
		int dirIndex = args.IndexOf("-C");
		string makefile = args.FirstOrDefault(a => a.StartsWith("COMPONENT_MAKEFILE="))?.Substring("COMPONENT_MAKEFILE=".Length);
		if (dirIndex < 0 || dirIndex + 1 >= args.Count || makefile == null)
			return;
		_ComponentDirectories[Normalize(Resolve(args[dirIndex + 1]))] = Normalize(GetParentDirectory(Resolve(makefile)));
	}

	void ParseCompilation(List<string> args)
	{
		string output = GetOptionValue(args, "-o");
		string source = args.Skip(1).LastOrDefault(a => !a.StartsWith("-") && CMakeProjectModel.IsSourceFile(a));
		if (output == null || source == null)
			return;
		var root = GetRoot();
		string objectFile = MapToNormalBuildDir(Resolve(output));
		_Objects[Normalize(objectFile)] = new CodeModel2.SourceFileInfo(root.CreateEntry(Resolve(source)), root.CreateEntry(objectFile), args.Skip(1));
	}

	/// <summary>
	/// ar (flags) (archive) (objects...): the library of the component built in the current
	/// directory.
	/// </summary>
	void ParseArchive(List<string> args, EspIdfGroup result)
	{
		int archiveIndex = args.FindIndex(1, a => a.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase));
		if (archiveIndex < 0)
			return;
		var root = GetRoot();
		string archive = MapToNormalBuildDir(Resolve(args[archiveIndex]));
		var node = new CodeModel2.ItemTreeNode { Output = root.CreateEntry(archive), IsLibrary = true };
		foreach (string obj in args.Skip(archiveIndex + 1))
		{
			if (_Objects.TryGetValue(Normalize(MapToNormalBuildDir(Resolve(obj))), out var source))
				node.Inputs.Add(new CodeModel2.InputInfo(source));
		}

		string buildDir = _Directories.Count > 0 ? Normalize(_Directories.Peek()) : null;
		if (buildDir != null && _ComponentDirectories.TryGetValue(buildDir, out string componentDir))
			node.Model = new ComponentRecord { ImportingProject = new FolderInfo(componentDir, PathKind.Directory) };

		result.CodeModel.Targets[node.Output] = node;
	}

	CodeModel2.ItemTreeNode ParseLink(List<string> args, EspIdfGroup result)
	{
		string output = GetOptionValue(args, "-o");
		if (output == null)
			return null;
		var node = new CodeModel2.ItemTreeNode
		{
			Output = GetRoot().CreateEntry(MapToNormalBuildDir(Resolve(output))),
			IsLibrary = false,
			LinkerArguments = args.Skip(1).ToArray(),
			Source = new ElfRecord(),
		};
		result.CodeModel.Targets[node.Output] = node;
		return node;
	}

	IEnumerable<CodeModel2.ItemTreeNode> FindLinkedLibraries(List<string> args, CodeModel2 model)
	{
		var libraryDirs = new List<string>();
		var libraries = new List<string>();
		for (int i = 1; i < args.Count; i++)
		{
			string arg = args[i];
			if (arg == "-L" && i + 1 < args.Count)
				libraryDirs.Add(Resolve(args[++i]));
			else if (arg.StartsWith("-L"))
				libraryDirs.Add(Resolve(arg.Substring(2)));
			else if (arg.StartsWith("-l") && arg.Length > 2)
				libraries.AddRange(libraryDirs.Select(d => d + "/lib" + arg.Substring(2) + ".a"));
			else if (!arg.StartsWith("-") && arg.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase))
				libraries.Add(Resolve(arg));
		}

		var root = GetRoot();
		return libraries.Select(l => root.CreateEntry(MapToNormalBuildDir(l)))
			.Where(model.Targets.ContainsKey)
			.Select(e => model.Targets[e])
			.Distinct();
	}

	/// <summary>
	/// The arguments after write_flash: an offset (0x...) is followed by its image; anything else is
	/// an option or an option's value.
	/// </summary>
	EspIdfFlashArguments ParseFlashArguments(List<string> args, int writeFlashIndex)
	{
		var result = new EspIdfFlashArguments();
		for (int i = writeFlashIndex + 1; i < args.Count; i++)
		{
			if (Regex.IsMatch(args[i], "^0x[0-9a-fA-F]+$") && i + 1 < args.Count)
			{
				result.Images.Add(new KeyValuePair<string, string>(args[i], MapToNormalBuildDir(Resolve(args[i + 1]))));
				i++;
			}
			else
				result.Options.Add(args[i]);
		}
		return result;
	}

	static string GetOptionValue(List<string> args, string option)
	{
		int index = args.IndexOf(option);
		return index >= 0 && index + 1 < args.Count ? args[index + 1] : null;
	}

	/// <summary>
	/// A relative path is relative to the directory make is in (the last one it entered).
	/// </summary>
	string Resolve(string path)
	{
		if (string.IsNullOrEmpty(path) || path.StartsWith("/") || Path.IsPathRooted(path) || _Directories.Count == 0)
			return path;
		return _Directories.Peek().TrimEnd('/', '\\') + "/" + (path.StartsWith("./") ? path.Substring(2) : path);
	}

	string MapToNormalBuildDir(string path)
	{
		if (_TemporaryBuildDir == null || _NormalBuildDir == null || path == null)
			return path;
		string normalized = Normalize(path), temporary = Normalize(_TemporaryBuildDir);
		if (normalized.Equals(temporary, StringComparison.InvariantCultureIgnoreCase))
			return _NormalBuildDir;
		if (normalized.StartsWith(temporary + "/", StringComparison.InvariantCultureIgnoreCase))
			return _NormalBuildDir + normalized.Substring(temporary.Length);
		return path;
	}

	static string GetParentDirectory(string path)
	{
		int index = path.Replace('\\', '/').LastIndexOf('/');
		return index > 0 ? path.Substring(0, index) : path;
	}

	static string Normalize(string path) => path?.Replace('\\', '/').TrimEnd('/');

	/// <summary>
	/// The entries are kept relative to the normal build directory (the folder the query's paths
	/// are reported from).
	/// </summary>
	FolderInfo GetRoot()
	{
		if (_Root == null || _Root.Path != _NormalBuildDir)
			_Root = new FolderInfo(_NormalBuildDir, PathKind.Directory);
		return _Root;
	}
}
