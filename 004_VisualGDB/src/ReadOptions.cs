using System;

/// <summary>
/// How a file-backed store (FileDataStore) reads and writes its file.
/// </summary>
[Flags]
public enum ReadOptions
{
	None2 = 0,
	/// <summary>Once loaded, the data is returned without checking the file again.</summary>
	CacheInMemory = 1,
	/// <summary>A file that cannot be read gives fresh data instead of an exception.</summary>
	RecoverFromCorruption = 2,
	/// <summary>Saving copies the previous file to .old first.</summary>
	BackupOldFile = 4,
	/// <summary>Save and Update swallow their errors.</summary>
	SuppressErrors = 8,
}
