/*
 * Keeps a file-backed data object in memory, reading it through the subclass's ReadData. The
 * file's last-write time is checked at most once per second, and the data is reloaded when that
 * time changes. Data, ReloadCount and Save take syncLock. Update instead does an exclusive
 * read-modify-write directly on the file, without the lock and without touching the cache. The
 * options flags switch on permanent caching, recovery from unreadable files, backups before saving
 * and error suppression. Save and Update retry IOExceptions with short pauses.
 */
using System;
using BSPEngine;
using System.IO;
using System.Threading;
using Type = System.Type;
using Marshal = System.Runtime.InteropServices.Marshal;
using System.Collections.Concurrent;

public abstract class FileDataStore<TDataType> where TDataType : new()
{
    readonly ReadOptions _Options;

    public readonly string FilePath;

    /// <summary>
    /// This is the time of the last file check, used to limit checks to once per second; it starts
    /// at MinValue, so the first read always checks.
    /// </summary>
    DateTime _TimestampAtLoading;
    /// <summary>
    /// Incremented whenever the file's write time differs from the recorded one, including when the
    /// file disappears.
    /// </summary>
    int _ReloadCounter;

    /// <summary>
    /// Each loop catches IOException while retry is 0 to 4, so there are at most six attempts with
    /// five 100 ms pauses, and the sixth failure propagates.
    /// </summary>
    const int SaveChunkRetryCount = 5;

    /// <summary>
    /// This starts at MinValue, the same value GetFileTimestamp returns for a missing file, so a
    /// file that is missing on first access causes no reload.
    /// </summary>
    DateTime _LastUpdateConfgTime;
    TDataType _Chunk;

    protected readonly object syncLock = new object();

    protected FileDataStore(string fileName, ReadOptions options = ReadOptions.None2)
    {
        _Options = options;
        FilePath = fileName;
    }

    public DateTime GetFileTimestamp()
    {
        if (!File.Exists(FilePath))
            return DateTime.MinValue;

        return File.GetLastWriteTime(FilePath);
    }

    public TDataType Data
    {
        get
        {
            // Once a chunk exists under CacheInMemory, it is returned without the lock or any file
            // check, so later changes to the file are never seen.
            if ((_Options & ReadOptions.CacheInMemory) != 0)
            {
                if (_Chunk != null)
                    return _Chunk;
            }

            lock (syncLock)
            {
                return _Value;
            }
        }
    }

    /// <summary>
    /// This is read only while syncLock is held.
    /// </summary>
    TDataType _Value
    {
        get
        {
            try
            {
                var diff = DateTime.Now - _TimestampAtLoading;
                // For example, if two reads come 0.5 s apart, the second one skips the file check
                // and returns the cached chunk.
                if (diff.TotalSeconds >= 1)
                {
                    var writeTime = GetFileTimestamp();
                    if (writeTime != _LastUpdateConfgTime)
                    {
                        Interlocked.Increment(ref _ReloadCounter);
                        // The recorded time is cleared before reading, so if ReadData throws, the
                        // next check still sees a difference and tries again.
                        _LastUpdateConfgTime = DateTime.MinValue;
                        if (writeTime != DateTime.MinValue)
                        {
                            using (FileStream ixviro = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                // An empty or deleted file does not replace the chunk that was
                                // loaded before.
                                if (ixviro.Length > 0)
                                    _Chunk = ReadData(ixviro);
                            }
                            _LastUpdateConfgTime = File.GetLastWriteTime(FilePath);
                        }
                    }
                    _TimestampAtLoading = DateTime.Now;
                }

                var retval = _Chunk;
                // A missing chunk is replaced by a default instance that exists only in memory
                // until Save writes it.
                if (retval == null)
                    _Chunk = new TDataType();

                retval = _Chunk;
                return retval;
            }
            catch (Exception) when ((_Options & ReadOptions.RecoverFromCorruption) != 0)
            {
                // With RecoverFromCorruption set, the failed chunk is replaced by a default and
                // the next check is delayed by one second; the recorded time stays MinValue, so
                // that check reads the file again.
                _TimestampAtLoading = DateTime.Now;
                var retval = _Chunk = new TDataType();
                return _Chunk;
            }
        }
    }

    public int ReloadCount
    {
        get
        {
            // Reads _Value to trigger a possible reload before the counter is returned; this runs
            // under syncLock.
            lock (syncLock)
            {
                _Value.GetType();
                return _ReloadCounter;
            }
        }
    }

    /// <summary>
    /// Saves any changes made to the Data property back to the file system
    /// </summary>
    public void Save()
    {
        try
        {
            lock (syncLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Any failure while making the .old copy is ignored, and the save goes ahead.
                if ((_Options & ReadOptions.BackupOldFile) != 0)
                {
                    try
                    {
                        if (File.Exists(FilePath))
                            File.Copy(FilePath, Path.ChangeExtension(FilePath, ".old"), true);
                    }
                    catch
                    {
                    }
                }

                int retry = 0;
                while (true)
                {
                    try
                    {
                        // Save writes with XmlTools rather than WriteData, and it writes only a
                        // chunk that Data has loaded or created.
                        if (_Chunk != null)
                            XmlTools.SaveObject(_Chunk, FilePath, new Type[0]);
                        break;
                    }
                    catch (IOException) when (retry < SaveChunkRetryCount)
                    {
                        Thread.Sleep(100);
                    }
                    retry++;
                }

                // Recording our own write time stops the next Data read from reloading the file
                // just written.
                _LastUpdateConfgTime = File.GetLastWriteTime(FilePath);
            }
        }
        catch when ((_Options & ReadOptions.SuppressErrors) != 0)
        {
        }
    }

    /// <summary>
    /// Opening the file with FileShare.None makes the read and write atomic against other openers;
    /// the cache is not updated, so a later Data read sees the new write time and reloads.
    /// </summary>
    public void Update(Func<TDataType, TDataType> func)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));

            int retry = 0;
            while(true)
            {
                try
                {
                    using (FileStream ixviro = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        TDataType baseChunk;
                        // A newly created or empty file starts from a default instance.
                        if (ixviro.Length == 0)
                            baseChunk = new TDataType();
                        else
                        {
                            try
                            {
                                baseChunk = ReadData(ixviro);
                            }
                            catch when ((_Options & ReadOptions.SuppressErrors) != 0)
                            {
                                baseChunk = new TDataType();
                            }

                        }

                        var newChunk = func(baseChunk);
                        ixviro.Position = 0;
                        XmlTools.SaveObjectToStream(newChunk, ixviro, new Type[0]);
                        // Truncating at the new end removes leftover bytes: if the old content was
                        // 120 bytes and the new content is 80, the length becomes 80.
                        ixviro.SetLength(ixviro.Position);
                        break;
                    }
                }
                catch(IOException) when (retry < SaveChunkRetryCount)
                {
                    System.Threading.Thread.Sleep(100);
                }
                retry++;
            }
        }
        catch when ((_Options & ReadOptions.SuppressErrors) != 0)
        {
        }
    }

    /// <summary>
    /// Called by Data when a changed file is reloaded and by Update to read the current content.
    /// </summary>
    protected abstract TDataType ReadData(Stream ixviro);

    

    protected abstract void WriteData(Stream ixviro, TDataType chunk);
}
