using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// What was copied from a local directory to a remote one, kept in a file between runs: each
/// file's size and modification time at the time of the copy. A synchronization with the
/// LocalCache trigger copies only the files that changed since; disposing the session saves the
/// record.
/// </summary>
public class TransferSession : IDisposable
{
	readonly string _File;
	readonly Dictionary<string, KeyValuePair<long, long>> _Entries = new Dictionary<string, KeyValuePair<long, long>>(StringComparer.InvariantCultureIgnoreCase);
	bool _Changed;

	/// <summary>
	/// The local directory of the pair (full path); the recorded paths are relative to it.
	/// </summary>
	public string LocalDirectory;

	/// <summary>
	/// Reads the record from the file, unless it is to start empty (or there is none yet).
	/// </summary>
	public TransferSession(string file, bool startEmpty)
	{
		_File = file;
		if (startEmpty || !File.Exists(file))
		{
			_Changed = startEmpty;
			return;
		}
		foreach (var line in File.ReadAllLines(file))
		{
			var parts = line.Split('\t');
			long size, ticks;
			if (parts.Length == 3 && long.TryParse(parts[1], out size) && long.TryParse(parts[2], out ticks))
				_Entries[parts[0]] = new KeyValuePair<long, long>(size, ticks);
		}
	}

	/// <summary>
	/// Whether the file (by its path relative to the directory) was copied with this size and
	/// time.
	/// </summary>
	public bool IsUnchanged(string relativePath, long size, DateTime modificationTime)
	{
		KeyValuePair<long, long> entry;
		return _Entries.TryGetValue(relativePath, out entry) && entry.Key == size && entry.Value == modificationTime.ToUniversalTime().Ticks;
	}

	/// <summary>
	/// Whether a record was kept for the directory pair.
	/// </summary>
	public bool Exists => File.Exists(_File);

	/// <summary>
	/// Each recorded file (by its path relative to the directory) with the modification time it
	/// had when copied.
	/// </summary>
	public IEnumerable<KeyValuePair<string, DateTime>> CopiedFiles
	{
		get
		{
			foreach (var kv in _Entries)
				yield return new KeyValuePair<string, DateTime>(kv.Key, new DateTime(kv.Value.Value, DateTimeKind.Utc));
		}
	}

	public void RecordCopy(string relativePath, long size, DateTime modificationTime)
	{
		_Entries[relativePath] = new KeyValuePair<long, long>(size, modificationTime.ToUniversalTime().Ticks);
		_Changed = true;
	}

	public void Dispose()
	{
		if (!_Changed)
			return;
		Directory.CreateDirectory(Path.GetDirectoryName(_File));
		var lines = new List<string>();
		foreach (var kv in _Entries)
			lines.Add(kv.Key + "\t" + kv.Value.Key + "\t" + kv.Value.Value);
		File.WriteAllLines(_File, lines);
		_Changed = false;
	}
}
