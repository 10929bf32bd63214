/*
 * Keeps a directory of XML files in step with two in-memory indexes, one by relative file name and
 * one by a key read from each object, and hands out FileEntry handles for them. Refresh rescans
 * the directory, loads only files not seen before and drops entries whose files have vanished;
 * GetByKey and GetByFileName call it before every lookup. Add picks a free file name and writes
 * the object at once. Each FileEntry re-reads its file only when the file's last write time
 * changes.
 */
using System;
using BSPEngine;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

public class KeyedFileStore<TKey, TValue> where TValue : class, new()
{
    readonly string directory;
    readonly string extension;
    readonly Func<TValue, TKey> keyGetter;
    readonly XmlTools.FileExceptionHandler errorHandler;
    readonly bool recursiveSearch;

    /// <summary>
    /// Optional mapping from a key to a base file name; when unset, the key's ToString is used. Add
    /// sanitizes the result in either case.
    /// </summary>
    public Func<TKey, string> KeyToFileName { get; set; }

    public IEnumerable<IValueStore<TValue>> Refresh()
    {
        lock (entryLock)
        {
            try
            {
                if (Directory.Exists(this.directory))
                {
                    // Starts as a copy of every known file name, and each file found on disk is
                    // removed from it. Whatever remains afterwards names a file that no longer
                    // exists.
                    var unusedKeys = new Dictionary<string, FileEntry>(this.entriesByFileName, this.entriesByFileName.Comparer);
                    var fullPath = Path.GetFullPath(this.directory);
                    foreach (var f in Directory.GetFiles(fullPath, "*" + this.extension, recursiveSearch ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            // Storage keys are paths relative to the directory with forward
                            // slashes, e.g. "sub/board.xml" under a recursive search. Add
                            // registers bare file names, which take this same form for top-level
                            // files.
                            string storageKey = PathUtil.GetRelativePathWithBackslashes(fullPath, f, PathUtil.PathSemanticsOptions.FullPath, PathSemanticsFlags.Default).Replace('\\', '/');
                            if (!entriesByFileName.ContainsKey(storageKey))
                            {
                                // The constructor loads the file strictly, so an unreadable file
                                // throws here and is reported and skipped rather than indexed.
                                FileEntry e = new FileEntry(this, storageKey);
                                var key = this.keyGetter(e.Current);
                                this.entriesByKey[key] = e;
                                this.entriesByFileName[storageKey] = e;
                            }
                            else
                                unusedKeys.Remove(storageKey);
                        }
                        catch (Exception ex)
                        {
                            errorHandler?.Invoke(f, ex);
                        }
                    }

                    foreach (var es in unusedKeys)
                    {
                        this.entriesByFileName.Remove(es.Key);
                        IValueStore<TValue> value;
                        // The key index is cleared only if it still points at this entry, since
                        // another file may have claimed the same key since then.
                        if (this.entriesByKey.TryGetValue(es.Value.Key2, out value) && value == es.Value)
                            this.entriesByKey.Remove(es.Value.Key2);
                    }
                }
            }
            catch (Exception ex)
            {
                this.errorHandler?.Invoke(null, ex);
            }

            return this.entriesByKey.Values;
        }
    }
    /// <summary>
    /// Uses PathUtil's case-insensitive comparer, so storage keys that differ only in letter case
    /// refer to one entry.
    /// </summary>
    Dictionary<string, FileEntry> entriesByFileName = new Dictionary<string, FileEntry>(PathUtil.CaseInsensitiveComparer);

    Dictionary<TKey, IValueStore<TValue>> entriesByKey = new Dictionary<TKey, IValueStore<TValue>>();
    /// <summary>
    /// Guards both dictionaries during Refresh and while Add registers a new entry.
    /// </summary>
    object entryLock = new object();
    public KeyedFileStore(string directory, string fileExtension, Func<TValue, TKey> keyGetter, XmlTools.FileExceptionHandler errorHandler = null, bool recursiveSearch = false)
    {
        this.directory = directory;
        extension = fileExtension;
        this.keyGetter = keyGetter;
        this.errorHandler = errorHandler;
        this.recursiveSearch = recursiveSearch;
    }
    public IValueStore<TValue> Add(TValue obj)
    {
        var key = keyGetter(obj);
        var nameCandidate = KeyToFileName?.Invoke(key) ?? key.ToString();
        nameCandidate = NativePath.SanitizeName(nameCandidate, NativePath.SanitizeOptions.Default);

        // A duplicate key throws, but only keys already picked up by an earlier Refresh or Add are
        // known here.
        if (entriesByKey.ContainsKey(key))
            throw new Exception(string.Format("{0} is already defined", key));


        string fileName = nameCandidate + extension;
        string candidatePath = Path.Combine(this.directory, fileName);
        int c = 1;

        // Probes numbered names until neither a file on disk nor a known entry uses the name. If
        // "foo.xml" is taken, the next tries are "foo2.xml" and then "foo3.xml".
        while(File.Exists(candidatePath) || this.entriesByFileName.ContainsKey(fileName))
        {
            fileName = nameCandidate + (++c).ToString() + extension;
            candidatePath = Path.Combine(this.directory, fileName);
        }

        FileEntry res;
        lock (entryLock)
        {
            // The entry is registered before the write. res.Add then saves the object and records
            // its write time, so the first read returns the in-memory value without reparsing.
            var newEntry = new FileEntry(this, fileName, key, obj, default(DateTime));
            this.entriesByFileName[fileName] = newEntry;
            res = newEntry;
            this.entriesByKey[key] = res;
        }
        res.Add(obj);
        return res;
    }

    public IValueStore<TValue> GetByKey(TKey key)
    {
        Refresh();
        return entriesByKey.GetOrDefault(key);
    }

    public IValueStore<TValue> GetByFileName(string storageKey)
    {
        Refresh();
        // Accepts the name either with or without the extension.
        return entriesByFileName.GetOrDefault(storageKey) ?? entriesByFileName.GetOrDefault(storageKey + extension);
    }

    public void RemoveByKey(TKey key)
    {
        IValueStore<TValue> inst;
        if (!entriesByKey.TryGetValue(key, out inst))
            return;
        entriesByKey.Remove(key);
        // Key is the entry's full path, so this deletes the file from disk.
        File.Delete(inst.Key);
    }

    public class FileEntry : IValueStore<TValue>
    {
        KeyedFileStore<TKey,TValue> parent;
        string fileName;
        TValue value;
        DateTime timestamp;
        public readonly TKey Key2;
        public FileEntry(KeyedFileStore<TKey, TValue> parent, string fileName, TKey key, TValue value, DateTime timestamp)
        {
            this.parent = parent;
            this.value = value;
            Key2 = key;
            this.fileName = fileName;
            this.timestamp = timestamp;
        }

        /// <summary>
        /// Loads the file right away with ReadMode.Success, so a read failure throws, and then
        /// takes the key from the loaded object.
        /// </summary>
        public FileEntry(KeyedFileStore<TKey, TValue> parent, string fileName) : this(parent, fileName, default(TKey), default(TValue), default(DateTime))
        {
            var v = Find(ReadMode.Success);
            Key2 = this.parent.keyGetter(v);
        }
        public string Key => Path.Combine(this.parent.directory, this.fileName);

        /// <summary>
        /// Gives the file name without its extension: "sub/board.xml" becomes "sub/board".
        /// ChangeExtension leaves a trailing dot, which TrimEnd removes.
        /// </summary>
        public string Label => Path.ChangeExtension(this.fileName, "").TrimEnd('.');

        public void Add(TValue newValue)
        {
            Directory.CreateDirectory(this.parent.directory);
            XmlTools.SaveObject(newValue, Key);
            value = newValue;
            this.timestamp = File.GetLastWriteTime(Key);
        }

        public TValue Current => Find(ReadMode.LastKnown);

        /// <summary>
        /// Returns the cached object while the file's last write time matches the one recorded at
        /// the last load or save; otherwise it reloads. If reading fails, LastKnown falls back to a
        /// cached object when there is one, and any other mode rethrows.
        /// </summary>
        public TValue Find(ReadMode requirements)
        {
            DateTime ts = default(DateTime);
            try
            {
                ts = File.GetLastWriteTime(Key);
                if(ts == this.timestamp && value != null)
                    return value;
                value = XmlTools.LoadObject<TValue>(Key);
                this.timestamp = ts;
                return value;
            }
            catch(Exception)
            {
                if (requirements == ReadMode.LastKnown && value != null)
                    return value;
                throw;
            }
        }

        public void Clear()
        {
            // Deletes the file and drops the entry from both indexes, the key index only if it
            // still refers to this entry.
            File.Delete(Key);
            parent.entriesByFileName.Remove(fileName);
            IValueStore<TValue> cfg;
            if (parent.entriesByKey.TryGetValue(Key2, out cfg) && cfg == this)
                parent.entriesByKey.Remove(Key2);
        }
    }
}
