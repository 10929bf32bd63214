/*
 * Maps a generic content-type enum onto a content store whose entries and areas are keyed by
 * numeric content type. Each method converts the enum value to a number and forwards to the
 * inherited Open, CreateEntry, LocateEntry or OpenAreaStream members. The class also reads the
 * store's mContentAreas list to find whole areas and opens them as bounded streams over the cache
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

// Allows using an enum for content types
public class ContentArchive<ContentTypeEnum> : ContentStoreBase
{
    /// <summary>
    /// The GUID of the enum type is passed to the base store along with the directories, options
    /// and optional cache key.
    /// </summary>
    public ContentArchive(string cacheFullDirectory, string cacheRelativeDirectory, ArchiveOptions options, byte[] cacheKey = null) :
        base(cacheFullDirectory, cacheRelativeDirectory, typeof(ContentTypeEnum).GUID, options, cacheKey)
    {
    }

    public IndexedStorageWriter OpenWithCallback(string relativePath, ContentTypeEnum contentType, IStreamProvider callback)
    {
        // Creates a new entry with no flags and no size, then hands the open stream to an
        // IndexedStorageWriter together with the callback.
        return new IndexedStorageWriter(Open(relativePath, Convert.ToUInt32(contentType), StreamOptions.AccessMode.Create, 0, StreamOptions.EntryFlags.Clear, null, null), callback);
    }

    public Stream OpenForRead(string relativePath, ContentTypeEnum contentType)
    {
        return Open(relativePath, Convert.ToUInt32(contentType), StreamOptions.AccessMode.Open, 0, StreamOptions.EntryFlags.Clear, null, null);
    }

    public Stream OpenStream(string relativePath, ContentTypeEnum contentType, StreamOptions.AccessMode mode,
        ushort entryFlags = 0, StreamOptions.EntryFlags flagsMask = StreamOptions.EntryFlags.Clear, long? size = null, byte[] customCacheKey = null)
    {
        return Open(relativePath, Convert.ToUInt32(contentType), mode, entryFlags, flagsMask, size, customCacheKey);
    }

    public void WriteCompressed(string relativePath, ContentTypeEnum contentType, byte[] content, StreamOptions.AccessMode mode = StreamOptions.AccessMode.Open)
    {
        // Compressed is passed both as the flag and as its mask, so only that bit is set. The size
        // given is the uncompressed length. The GZipStream leaves s open, so the inner using
        // flushes the gzip trailer into s before the outer using disposes s.
        using (var s = OpenStream(relativePath, contentType, mode, (ushort)StreamOptions.EntryFlags.Compressed, StreamOptions.EntryFlags.Compressed, content.Length))
            using (var gzip = new GZipStream(s, CompressionMode.Compress, true))
                gzip.Write(content, 0, content.Length);
    }

    public void CreateEntry(string relativePath, ContentTypeEnum contentType, StreamOptions.AccessMode mode, ushort entryFlags = 0, StreamOptions.EntryFlags flagsMask = StreamOptions.EntryFlags.Clear)
    {
        CreateEntry(relativePath, Convert.ToUInt32(contentType), mode, entryFlags, flagsMask);
    }

    public Stream OpenByType(ContentTypeEnum contentType)
    {
        return OpenAreaStream(Convert.ToUInt32(contentType));
    }

    public Stream OpenAreaStream(ContentTypeEnum contentType)
    {
        // Unboxes through int, so the enum's underlying type must be int or the cast throws.
        uint ct = (uint)(int)(object)contentType;
        var area = mContentAreas.FirstOrDefault(a => a.m_Data.m_ContentType == ct);
        // Null means this content type has no area at all.
        if (area == null) return null;

        // An area that exists but is not completed is an error rather than a null result.
        if (!area.m_IsCompleted)
            throw new Exception("The " + area.m_Name + " area has not been completed");

        // Opens a separate read-only handle on the cache file that still allows other readers and
        // writers. The stream is limited to the area's data offset and size.
        return new SegmentStream(new FileStream(CacheFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
            area.m_Data.AreaDataOffset, area.m_Data.AreaDataSize, area.m_Name, true);
    }

    public ArchiveReader OpenAreaReader(ContentTypeEnum contentType, DecompressorProvider decompressor)
    {
        var s = OpenAreaStream(contentType);
        // Missing areas give null here, while an incomplete area's exception passes through to the
        // caller.
        if (s == null)
            return null;

        return new ArchiveReader(s, decompressor);
    }

    public int IndexOfArea(ContentTypeEnum contentType)
    {
        ushort ct = (ushort)(int)(object)contentType;
        for (int i = 0; i < mContentAreas.Count; i++)
            if (mContentAreas[i].m_Data.m_ContentType == ct)
                return i;

        // -1 means no area matches the type.
        return -1;
    }

    public void WriteDictionary<TEnum>(ContentTypeEnum contentType, Dictionary<TEnum, string> info, string relativePath = null)
    {
        // Opens with OpenForAdd, and relativePath may be null by default.
        using (var s = Open(relativePath, (uint)(int)(object)contentType, StreamOptions.AccessMode.OpenForAdd, 0, StreamOptions.EntryFlags.Clear, null, null))
            EnumNameTable<TEnum>.Serialize(info, s);
    }

    public ContentStoreBase.EntryLocation LocateEntry(string relativePath, ContentTypeEnum contentType, out int result)
    {
        return LocateEntry(relativePath, (uint)(int)(object)contentType, out result);
    }
}
