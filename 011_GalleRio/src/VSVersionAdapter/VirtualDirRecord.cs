/*
 * An in-memory tree of source and header files that can be counted and merged into a project being
 * edited. The merge adds each directory's files by full path and then descends into its
 * subdirectories.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VSVersionAdapter
{
	[Obfuscation(Exclude = true)]
	public class VirtualDirRecord
	{
		public string ShortName;
		public List<VirtualDirRecord> Subdirs = new List<VirtualDirRecord>();
		public List<FileRecord> SourceFiles = new List<FileRecord>();
		public List<FileRecord> HeaderFiles = new List<FileRecord>();
		/// <summary>
		/// True only when the directory holds no files and no subdirectories, even empty ones.
		/// </summary>
		public bool Empty => Subdirs.Count == 0 && SourceFiles.Count == 0 && HeaderFiles.Count == 0;

		public override string ToString() => $"{ShortName}: {SourceFiles.Count + HeaderFiles.Count} files, {Subdirs.Count} dirs";

		public int CountFilesRecursively()
		{
			// Counts files only, not directories. A directory with 2 sources, 1 header and one
			// subdirectory holding 3 files gives 6.
			int cnt = HeaderFiles.Count + SourceFiles.Count;
			foreach (var r in Subdirs)
				cnt += r.CountFilesRecursively();
			return cnt;
		}

		public void MergeIntoEditableProject(IProjectEditContext ectx, bool keepTree, bool bypassRootFilters = false)
		{
			// With bypassRootFilters, sources and headers both go to the root folder; otherwise
			// they go to the categorized pair.
			var folders = bypassRootFilters ? new SourceAndHeaderFolders(ectx.RootFolder, ectx.RootFolder) : ectx.CategorizedFolders;
			DoMergeIntoEditableDirectoryRecursively(folders, keepTree);
		}

		void DoMergeIntoEditableDirectoryRecursively(SourceAndHeaderFolders folders, bool keepTree)
		{
			foreach (var r in SourceFiles)
				folders.Sources.AddFileByFullPath(r.FSPath, r.ObjectFilePath);
			foreach (var r in HeaderFiles)
				folders.Headers.AddFileByFullPath(r.FSPath, r.ObjectFilePath);
			foreach (var r in Subdirs)
			{
				var f = folders;
				// Without keepTree, a subdirectory's files land flat in the same folders as its
				// parent's.
				if (keepTree)
					f = folders.MakeSubfolders(r.ShortName);
				r.DoMergeIntoEditableDirectoryRecursively(f, keepTree);
			}
		}

		public class FileRecord
		{
			public string ShortName;
			public string FSPath;
			public string ObjectFilePath;

			public FileRecord(string fsPath)
			{
				FSPath = fsPath;
				ShortName = Path.GetFileName(fsPath);
			}
		}
	}
}
