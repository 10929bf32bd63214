/*
 * Thread-safe map from document path to a validity flag; every member locks the dictionary itself,
 * so reads and writes never overlap.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using ZalmeZa.Documents;

public struct SourceFileEntry
{
  public DocumentPath Path;
  public bool IsEnabled;
  public SourceFileEntry(DocumentPath file, bool valid)
  {
    Path = file;
    IsEnabled = valid;
  }
}

public class SourceFileRegistry : SourceFileSet
{
  readonly Dictionary<DocumentPath, bool> mPath2Validity = new Dictionary<DocumentPath, bool>();

  public SourceFileRegistry()
  {
  }
  public SourceFileRegistry(IEnumerable<SourceFileEntry> files)
  {
    // If a path repeats in the input, the last entry's flag wins.
    foreach (var file in files)
      mPath2Validity[file.Path] = file.IsEnabled;
  }

  /// <summary>
  /// Returns a snapshot array, so callers can iterate it while other threads keep changing the
  /// registry.
  /// </summary>
  public SourceFileEntry[] EnumerateAllSourceFilesFromAnyThread()
  {
    lock (mPath2Validity)
      return mPath2Validity.Select(v => new SourceFileEntry(v.Key, v.Value)).ToArray();
  }

  public int Count {get {lock (mPath2Validity) return mPath2Validity.Count;}}

  /// <summary>
  /// When the path is absent this returns false and isValid is false.
  /// </summary>
  public bool ContainsFile(DocumentPath path, out bool isValid)
  {
    lock (mPath2Validity)
      return mPath2Validity.TryGetValue(path, out isValid);
  }

  /// <summary>
  /// Adding a path that is already present overwrites its flag rather than failing.
  /// </summary>
  public void AddFile(DocumentPath file, bool isValid)
  {
    lock (mPath2Validity)
      mPath2Validity[file] = isValid;
  }
  /// <summary>
  /// Returns false when the path was not registered.
  /// </summary>
  public bool RemoveFile(DocumentPath file)
  {
    lock (mPath2Validity)
      return mPath2Validity.Remove(file);
  }
}
