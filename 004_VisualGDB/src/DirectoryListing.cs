using System;
using System.Collections.Generic;

/// <summary>
/// The contents of a directory as a synchronization sees them: its files (size and modification
/// time) and, for a recursive listing, its subdirectories and theirs.
/// </summary>
public class DirectoryListing
{
	public class FileInfo
	{
		public string Name;
		public long Size;
		/// <summary>
		/// In UTC.
		/// </summary>
		public DateTime ModificationTime;
	}

	public class DirectoryInfo
	{
		public string Name;
		/// <summary>
		/// The full path of the directory on its host ('/' on a remote host).
		/// </summary>
		public string FullPath;
		public readonly List<FileInfo> Files = new List<FileInfo>();
		public readonly List<DirectoryInfo> Subdirectories = new List<DirectoryInfo>();

		/// <summary>
		/// This directory and all below it.
		/// </summary>
		public IEnumerable<DirectoryInfo> AllDirectories
		{
			get
			{
				yield return this;
				foreach (var subdirectory in Subdirectories)
					foreach (var directory in subdirectory.AllDirectories)
						yield return directory;
			}
		}
	}

	public readonly DirectoryInfo Root;

	public DirectoryListing(DirectoryInfo root)
	{
		Root = root;
	}
}
