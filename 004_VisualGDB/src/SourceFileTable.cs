using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The source files of all units of a symbol collection, each stored once as a directory and a
/// name and found by its index.
/// </summary>
public class SourceFileTable
{
	/// <summary>
	/// Flag of a file that line-table rows point at, so that it holds code.
	/// </summary>
	public const int HasCode = 1;

	struct FileRecord
	{
		public int Directory;
		public string Name;
		public int Flags;
	}

	readonly List<string> _Directories = new List<string>();
	readonly Dictionary<string, int> _DirectoryIds = new Dictionary<string, int>();
	readonly List<FileRecord> _Files = new List<FileRecord>();
	readonly Dictionary<string, int> _FileIds = new Dictionary<string, int>();
	bool _Frozen;

	public int Count => _Files.Count;

	/// <summary>
	/// The index of a directory; with add set, a new directory is added unless the table is frozen.
	/// -1 when it is not there.
	/// </summary>
	public int GetDirectoryId(string path, bool add)
	{
		if (path == null)
			return -1;
		int id;
		if (_DirectoryIds.TryGetValue(path, out id))
			return id;
		if (!add || _Frozen)
			return -1;
		id = _Directories.Count;
		_Directories.Add(path);
		_DirectoryIds[path] = id;
		return id;
	}

	/// <summary>
	/// The index of a file in a directory; with add set, a new file is added unless the table is
	/// frozen. -1 when it is not there.
	/// </summary>
	public int GetFileId(int directory, string name, bool add)
	{
		if (name == null || directory < 0 || directory >= _Directories.Count)
			return -1;
		string key = directory + "\0" + name;
		int id;
		if (_FileIds.TryGetValue(key, out id))
			return id;
		if (!add || _Frozen)
			return -1;
		id = _Files.Count;
		_Files.Add(new FileRecord { Directory = directory, Name = name });
		_FileIds[key] = id;
		return id;
	}

	public void SetFlags(int file, int flags)
	{
		var record = _Files[file];
		record.Flags |= flags;
		_Files[file] = record;
	}

	public int GetFlags(int file) => _Files[file].Flags;

	/// <summary>
	/// The full path of a file; null for an index that names none.
	/// </summary>
	public string GetFile(int index)
	{
		if (index < 0 || index >= _Files.Count)
			return null;
		var record = _Files[index];
		return CompilationUnit.CombinePath(_Directories[record.Directory], record.Name);
	}

	/// <summary>
	/// After this no directory or file is added.
	/// </summary>
	public void Freeze()
	{
		_Frozen = true;
	}

	public void Write(BinaryWriter w)
	{
		w.Write(_Directories.Count);
		foreach (var d in _Directories)
			w.Write(d);
		w.Write(_Files.Count);
		foreach (var f in _Files)
		{
			w.Write(f.Directory);
			w.Write(f.Name);
			w.Write(f.Flags);
		}
	}

	/// <summary>
	/// Reads a table written by Write; it comes back frozen.
	/// </summary>
	public static SourceFileTable Read(BinaryReader r)
	{
		var result = new SourceFileTable();
		int count = r.ReadInt32();
		for (int i = 0; i < count; i++)
			result.GetDirectoryId(r.ReadString(), true);
		count = r.ReadInt32();
		for (int i = 0; i < count; i++)
		{
			int directory = r.ReadInt32();
			int id = result.GetFileId(directory, r.ReadString(), true);
			if (id != i)
				throw new Exception("Corrupt source file table");
			result.SetFlags(id, r.ReadInt32());
		}
		result.Freeze();
		return result;
	}
}
