/*
 * Builds a tree of VirtualDirRecord nodes for a directory on a background thread, sorting each
 * file into source or header lists by extensions taken from the settings. Optional regex masks
 * decide which file names may be kept, and an optional list of relative directory paths limits
 * which subdirectories are entered and which of them contribute files. The constructor prepares
 * these filters, Start launches ThreadProc, and SynchronizeDirectory then recurses from RootPath.
 * Progress and errors are reported through PropertyChanged from the worker thread, and ErrorRaised
 * signals the end, with null meaning RootRecord is complete.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using VisualGDB.Interfaces.Plugins;
using System.IO;
using System.Text.RegularExpressions;

class DirectoryScanner : INotifyPropertyChanged
{
	public struct EnumerationProgress
	{
		public string CurrentDirectory { get; set; }
		public string Totals { get; set; }
	}

	/// <summary>
	/// Keys are extensions without the leading dot and compare case-insensitively; true marks a
	/// source extension and false a header one.
	/// </summary>
	Dictionary<string, bool> _Extensions = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase); //maps extension to SourceFlag
	enum ScanMode { IncludeFiles = 0, TraverseOnly = 1 };
	public VirtualDirRecord RootRecord;
	string RootPath;
	int SourceFileCount, HeaderFileCount;
	bool GatherMakFiles;
	bool SkipCMakeFiles;
	Thread Worker;
	List<Exception> _Exceptions = new List<Exception>();
	/// <summary>
	/// Relative directory path mapped to how that directory is treated; null means every
	/// subdirectory is scanned with its files.
	/// </summary>
	Dictionary<string, ScanMode> OverrideTypes;
	/// <summary>
	/// Each regex is paired with true for an include mask or false for an exclude mask; null
	/// disables mask filtering.
	/// </summary>
	readonly List<KeyValuePair<Regex, bool>> FileMasks;
	bool _ShowExceptionList;
	public event PropertyChangedEventHandler PropertyChanged;
	EnumerationProgress _Progress;

	public EnumerationProgress Progress
	{
		get { return _Progress; }
		private set { _Progress = value; }
	}

	public bool ShowExceptionList
	{
		get { return _ShowExceptionList; }
		set
		{
			_ShowExceptionList = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowExceptionList)));
		}
	}

	public string AllErrors { get { lock (_Exceptions) return string.Join("\n", _Exceptions.Select(e => e.Message).ToArray()); } }

	public bool HasErrors { get { lock (_Exceptions) return _Exceptions.Count > 0; } }


	/// <summary>
	/// Fills record with the files of path and recurses into subdirectories, attaching a child
	/// record only if it turns out non-empty. The root is entered with TraverseOnly but still
	/// contributes files, because of the RootPath check below.
	/// </summary>
	void SynchronizeDirectory(string path, VirtualDirRecord record, ScanMode mode)
	{
		Progress = new EnumerationProgress { CurrentDirectory = path, Totals = $"Found {SourceFileCount} source files and {HeaderFileCount} header files" };
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress)));

		if (SkipCMakeFiles && path != RootPath && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(path), "CMakeFiles") == 0)
			return; //Do not consider CMakeFiles directories since they only contain some service files

		// A failed directory listing is recorded in _Exceptions, shown through AllErrors, and
		// treated as an empty directory, so one unreadable folder does not stop the scan.
		if (mode == ScanMode.IncludeFiles || path == RootPath)
		{
			string[] files;
			try
			{
				files = Directory.GetFiles(path);
			}
			catch (Exception ex)
			{
				files = new string[0];
				lock (_Exceptions)
					_Exceptions.Add(ex);

				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllErrors)));
				ShowExceptionList = true;
			}

			foreach (var f in files)
			{
				if (FileMasks != null)
				{
					bool include = false, exclude = false;
					foreach (var kv in FileMasks)
						if (kv.Key.IsMatch(Path.GetFileName(f)))
							if (kv.Value)
								include = true;
							else
								exclude = true;
					// A file survives only if at least one include mask matches and no exclude
					// mask does, so a name matching both is dropped.
					if (!include | exclude)
						continue;
				}

				// For example, "Main.CPP" gives ".cpp", and the lookup below uses "cpp"; with
				// GatherMakFiles set, ".mak" files and files named "makefile" count as sources
				// even if their extension is not listed.
				var ext = Path.GetExtension(f).ToLower();
				if (GatherMakFiles)
					if (ext == ".mak" || Path.GetFileName(f).ToLower() == "makefile")
					{
						SourceFileCount++;
						record.SourceFiles.Add(new VirtualDirRecord.FileRecord(f));
						continue;
					}

				// Files whose extension is in neither list are dropped when there are no masks,
				// but are kept as sources when masks exist, since passing the masks counts as
				// explicit inclusion.
				if (_Extensions.TryGetValue(ext.TrimStart('.'), out var flag))
					if (flag)
					{
						SourceFileCount++;
						record.SourceFiles.Add(new VirtualDirRecord.FileRecord(f));
					}
					else
					{
						HeaderFileCount++;
						record.HeaderFiles.Add(new VirtualDirRecord.FileRecord(f));
					}
				else if(FileMasks != null)
				{
					//explicitly included by mask
					SourceFileCount++;
					record.SourceFiles.Add(new VirtualDirRecord.FileRecord(f));
				}
			}
		}

		string[] subdirectories;
		try
		{
			subdirectories = Directory.GetDirectories(path);
		}
		catch (Exception ex)
		{
			subdirectories = new string[0];
			lock (_Exceptions)
				_Exceptions.Add(ex);

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllErrors)));
			ShowExceptionList = true;
		}

		foreach (var dir in subdirectories)
		{
			// A directory scanned with IncludeFiles passes that mode down to its whole subtree.
			// Under a TraverseOnly directory, each child must appear in OverrideTypes by its path
			// relative to RootPath, or it is skipped entirely.
			ScanMode tmp = mode;
			if (OverrideTypes == null)
				tmp = ScanMode.IncludeFiles;
			else if (tmp != ScanMode.IncludeFiles)
			{
				var rel = NativePath.GetRelativePath2(RootPath, dir, false);
				if (!OverrideTypes.TryGetValue(rel, out tmp))
					continue;
			}

			var child = new VirtualDirRecord { ShortName = Path.GetFileName(dir) };
			SynchronizeDirectory(dir, child, tmp);
			if (!child.Empty)
				record.Subdirs.Add(child);
		}
	}

	/// <summary>
	/// Reads the extension lists from the current settings, so later settings changes do not affect
	/// this scanner. Paths in overrideFilterTypes are relative to rootDir, and filePatterns are
	/// turned into regex masks.
	/// </summary>
	public DirectoryScanner(string rootDir, bool setGatherMakFiles, List<string> overrideFilterTypes, string[] filePatterns, bool skipCMakeFiles)
	{
		RootPath = rootDir;
		GatherMakFiles = setGatherMakFiles;
		SkipCMakeFiles = skipCMakeFiles;
		Worker = new Thread(ThreadProc);

		foreach (var e in AppHost.ActionRunner.Settings.Common.Files.SourceExtensionsToImport.Split(';'))
			_Extensions[e] = true;

		// This runs after the source loop, so an extension that appears in both lists ends up as a
		// header.
		foreach (var e in AppHost.ActionRunner.Settings.Common.Files.HeaderExtensionsToImport.Split(';'))
			_Extensions[e] = false;

		if (overrideFilterTypes != null)
		{
			OverrideTypes = new Dictionary<string, ScanMode>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var v in overrideFilterTypes)
			{
				// Every ancestor of a listed path becomes TraverseOnly so the scan can reach it.
				// For example, "a\b\c" marks "a\b" and "a" as TraverseOnly and "a\b\c" as
				// IncludeFiles.
				for (string dir = Path.GetDirectoryName(v); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
					OverrideTypes[dir] = ScanMode.TraverseOnly;

				OverrideTypes[v] = ScanMode.IncludeFiles;
			}
		}

		if (filePatterns != null)
		{
			FileMasks = new List<KeyValuePair<Regex, bool>>();
			foreach (var m in filePatterns)
				FileMasks.Add(PathSegments.CreateRegexFromPattern(m, true));
		}
	}

	public void Stop() { Worker.Abort(); }
	public void Start() { Worker.Start(); }
	public bool IsRunning { get { return Worker.IsAlive; } }

	public event Action<Exception> ErrorRaised;

	/// <summary>
	/// Runs on Worker. ErrorRaised fires once in either case: with null after a finished scan, or
	/// with the exception that ended it.
	/// </summary>
	void ThreadProc()
	{
		try
		{
			RootRecord = new VirtualDirRecord { ShortName = Path.GetFileName(RootPath) };
			SynchronizeDirectory(RootPath, RootRecord, ScanMode.TraverseOnly);
			ErrorRaised?.Invoke(null);
		}
		catch(Exception ex)
		{
			ErrorRaised?.Invoke(ex);
		}
	}
}
