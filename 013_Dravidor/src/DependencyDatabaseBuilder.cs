/*
 * Adds an AddFile helper to the dependency database that ignores paths already recorded, can skip
 * missing files, and otherwise stores the given timestamp or the file's last-write time.
 */
using System;
using System.IO;

public class DependencyDatabaseBuilder : FenteRel.FastDependencyDatabase
{
	public DependencyDatabaseBuilder(DependencyRecordSource source)
		: base(source)
	{
	}

	public void AddFile(string path, bool skipIfMissing = false, DateTime? timestamp = null)
	{
		// Checking the record first means a repeated path never sets the conflict flag that
		// AddRecord would set.
		if (_Records.ContainsKey(path))
			return;
		if (skipIfMissing && !File.Exists(path))
			return;

		AddRecord(path, timestamp.HasValue ? timestamp.Value : File.GetLastWriteTime(path));
	}
}
