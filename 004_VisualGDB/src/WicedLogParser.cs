using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Reads the code model of a WICED project from the commands its make build printed. The SDK's
/// make runs every command from the SDK's directory, so the commands are read as the make log
/// parser of the other make-built embedded project (EspIdfMakeLogParser) reads them once make has
/// entered that directory: compilations, archived components and linked executables. Each
/// component library is recorded with the folder of its sources, whose (name).mk the project
/// tree edits.
/// </summary>
internal class WicedLogParser
{
	readonly string _RootDirectory;

	public WicedLogParser(string rootDirectory)
	{
		_RootDirectory = rootDirectory;
	}

	public LinkerInfo Parse(IEnumerable<string> lines)
	{
		string root = _RootDirectory.Replace('\\', '/').TrimEnd('/');
		var prefix = new[] { "VisualGDB: NormalBuildDir=" + root, "make: Entering directory '" + root + "'" };
		var parsed = new EspIdfMakeLogParser().Parse(prefix.Concat(lines ?? new string[0]));

		foreach (var node in parsed.CodeModel.Targets.Values.Where(n => n.IsLibrary))
		{
			string folder = GetCommonDirectory(node.Inputs.Select(i => i.Source?.Entry?.FullPath).Where(p => p != null));
			if (folder != null)
				node.Source = new ComponentFolderItem { Folder = new FolderInfo(folder, PathKind.Directory), DisplayName = Path.GetFileNameWithoutExtension(node.FullPath) };
		}

		return new LinkerInfo { Folder = parsed.Folder, CodeModel = parsed.CodeModel, MakefileFile = new FolderInfo(root, PathKind.Directory) };
	}

	/// <summary>
	/// The deepest directory that holds every file; null for no files.
	/// </summary>
	static string GetCommonDirectory(IEnumerable<string> files)
	{
		string common = null;
		foreach (string file in files)
		{
			string dir = Path.GetDirectoryName(file.Replace('/', Path.DirectorySeparatorChar));
			if (common == null)
				common = dir;
			else
			{
				while (common != null && !(dir + Path.DirectorySeparatorChar).StartsWith(common + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
					common = Path.GetDirectoryName(common);
			}
		}
		return common;
	}
}
