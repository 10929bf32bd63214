/*
 * Base for tasks that compile sources into object files and must decide where each object file
 * goes. Alias lines of the form tag=path become full directory prefixes sorted longest first.
 * ComputeObjectFilePath uses those prefixes, or a token built from ParentDirectoryTokenFormat, to
 * map a source outside the project to a relative path under the object directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;

namespace Dravidor.Build.Tasks
{
	public abstract class TaskProducingObjectFiles : VisualGDBTask
	{
		/// <summary>
		/// Pairs of a full directory path ending in a backslash with its alias tag, sorted by
		/// descending path length by the SourceDirectoryAliases setter.
		/// </summary>
		List<KeyValuePair<string, string>> _OrderedSourceDirectoryPrefixes = new List<KeyValuePair<string, string>>();

		[Microsoft.Build.Framework.Required]
		public ITaskItem[] Sources { get; set; }
		public string[] SourceDirectoryAliases
		{
			get
			{
				return _SourceDirectoryAliases;
			}
			set
			{
				_SourceDirectoryAliases = value;
				_OrderedSourceDirectoryPrefixes.Clear();
				if (value != null)
				{
					foreach (var line in value)
					{
						// Lines without '=' are ignored; the split is at the first '=', so a tag
						// cannot contain '=' but a path can.
						int sep = line.IndexOf("=");
						if (sep == -1)
							continue;

						// A path that GetFullPath rejects throws, and that line is skipped without
						// notice.
						try
						{
							// The trailing backslash makes prefix matches stop at directory
							// boundaries, so C:\src\ does not match C:\src2\a.c.
							string path = Path.GetFullPath(line.Substring(sep + 1)).TrimEnd('\\') + "\\";
							string tag = line.Substring(0, sep);
							
							if (path == "" || tag == "")
								continue;

							_OrderedSourceDirectoryPrefixes.Add(new KeyValuePair<string, string>(path, tag));
						}
						catch
						{ }
					}
				}
				//We have to sort the paths in such a way that longest/more specific one precede the shorter aliases
				_OrderedSourceDirectoryPrefixes.Sort((a, b) => -(a.Key.Length.CompareTo(b.Key.Length)));
			}
		}

		public bool PreserveSubdirectoriesForObjectFiles { get; set; } = false;
		public bool UseFullPathsForExternalSources { get; set; } = false;
		public string ParentDirectoryTokenFormat { get; set; } = null;
		public bool MergeForcedIncludes { get; set; } = false;
		public bool UseCCache { get; set; } = false;
		public bool WarnOnUnresolvedRelativePaths { get; set; } = false;
		string[] _SourceDirectoryAliases;

		protected string ComputeObjectFilePath(ITaskItem sourceItem, string sourcePathAsDefined, string sourcePath)
		{
			string result = sourceItem.GetMetadata("ObjectFileName");
			if (string.IsNullOrEmpty(result))
				throw new Exception("ObjectFileName not set for " + sourcePath);

			// A trailing backslash means ObjectFileName names a directory; otherwise it names the
			// object file itself, which is returned as is, or relative to the current directory if
			// it was rooted.
			bool isDirectory = result.EndsWith("\\");
			if (Path.IsPathRooted(result))
				result = VisualGDBTask.GetRelativeFilePath(Environment.CurrentDirectory, result);

			if (!isDirectory)
				return result;

			string objectDir = result;

			if (PreserveSubdirectoriesForObjectFiles)
			{
				if(!Path.IsPathRooted(sourcePathAsDefined) && !sourcePathAsDefined.StartsWith(".."))
					return Path.Combine(objectDir, VisualGDBTask.ChangeExtension(sourcePathAsDefined, ".o"));

				string fullPath = Path.GetFullPath(sourcePath);
				string pathSuffix = null;
				// The first matching prefix wins, and because of the sort it is the longest; with
				// LIB=C:\lib, C:\lib\x\y.c gives LIB\x\y.c.
				foreach(var prefix in _OrderedSourceDirectoryPrefixes)
					if (fullPath.StartsWith(prefix.Key, StringComparison.InvariantCultureIgnoreCase))
					{
						pathSuffix = prefix.Value + "\\" + fullPath.Substring(prefix.Key.Length);
						break;
					}

				if (pathSuffix == null)
				{
					string relative = GetRelativeFilePath(Environment.CurrentDirectory, sourcePath);
					if(relative.StartsWith(".."))
					{
						int parentCount;
						// Counts the leading "..\" groups: for ..\..\ext\a.c, parentCount is 2 and
						// the suffix is the token formatted with 2 followed by \ext\a.c.
						for (parentCount = 0; relative.Length >= parentCount * 3 && relative[parentCount * 3] == '.' && relative[parentCount * 3 + 1] == '.' && relative[parentCount * 3 + 2] == '\\'; parentCount++) ;
						pathSuffix = string.Format(ParentDirectoryTokenFormat, parentCount) + "\\" + relative.Substring(parentCount * 3);
					}
					else if (relative.StartsWith("\\\\"))
					{
						// UNC path: for \\srv\share\a.c the token is formatted with srv and
						// \share\a.c is kept after it.
						int nextSlash = relative.IndexOf('\\', 2);
						if(nextSlash == -1)
							pathSuffix = ReplaceNonIdentifierCharacters(sourcePath);
						else
							pathSuffix = string.Format(ParentDirectoryTokenFormat, relative.Substring(2, nextSlash - 2)) + relative.Substring(nextSlash);
					}
					else if(relative.Length > 2 && sourcePath[1] == ':')
					{
						// Drive-letter path: D:\x\a.c becomes the token formatted with D followed
						// by \x\a.c.
						pathSuffix = string.Format(ParentDirectoryTokenFormat, sourcePath[0]) + sourcePath.Substring(2);
					}
					else
						pathSuffix = ReplaceNonIdentifierCharacters(sourcePath);
				}

				// Path.ChangeExtension replaces only the final extension, so a.cpp becomes a.o.
				return Path.Combine(objectDir, Path.ChangeExtension(pathSuffix, ".o"));
			}
			else
				return Path.Combine(objectDir, VisualGDBTask.ChangeExtension(Path.GetFileName(sourcePath), ".o"));
		}
	}
}
