/*
 * Serves an upload from a byte array already in memory. Its length comes from the array, and a
 * copy writes straight from that array into the destination stream.
 */
using System;
using System.ComponentModel;
using VisualGDBExtensibility;
using System.IO;

public class MemoryUploadedFile : QueuedUploadedFile
{
    public readonly byte[] Content;

    public override long Length
    {
        get { return Content.Length; }
    }

    public override void CopyTo(
        Stream destination, 
        byte[] copyBuffer, 
        long expectedLength, 
        UploadRetryContext retry, 
        SimpleProgressHandler progressHandler = null)
    {
        // Lengths up to the array size are allowed, so a shorter request copies only a prefix: 10
        // on a 16-byte array writes bytes 0 to 9.
        if (expectedLength > Content.Length)
            throw new ArgumentException("MemoryFile: requested invalid copy length");

        destination.Write(Content, 0, (int)expectedLength);
        if (progressHandler != null)
            progressHandler(expectedLength, expectedLength);
    }

    public MemoryUploadedFile(string path, byte[] data) : base(path, PathUtil2.ToFullPath(path))
    {
        // The array is kept by reference, so later changes by the caller show up in uploads.
        this.Content = data; 
    }

    public override string DisplayName
    {
        get
        {
            return "(temporary file)";
        }
    }
}
