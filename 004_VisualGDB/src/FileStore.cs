/*
 * Persists objects of type T as one XML file each in a single folder and reads them back. Saving
 * derives a file name from nameGetter once and remembers it on the object, so later saves
 * overwrite that same file. Loading records each file's path and last write time, and GetAll uses
 * the time to return objects newest first. Per-file load failures go to the optional handler
 * instead of aborting the whole read.
 */
using System;
using BSPEngine;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

public class FileStore<T> where T : XmlTools.SerializableObjectWithFileNameTracking
{
    private readonly string extension;

    public readonly string Folder;

    private readonly XmlTools.FileExceptionHandler consoleErrorHandler;

    private readonly Func<T, string> nameGetter;

    public FileStore(string collectionDirectory, string fileExtension, Func<T, string> nameGetter, XmlTools.FileExceptionHandler consoleErrorHandler = null)
    {
        Folder = collectionDirectory;
        this.extension = fileExtension;
        this.consoleErrorHandler = consoleErrorHandler;
        this.nameGetter = nameGetter;
    }

    /// <summary>
    /// Reads the write time before parsing, and sets SavedFileName so a later TrySave writes back
    /// to this file rather than deriving a new name.
    /// </summary>
    XmlTools.ObjectWithTimestamp<T> LoadEntry(string fileName)
    {
        var ts = File.GetLastWriteTimeUtc(fileName);
        var t = XmlTools.LoadObject<T>(fileName);
        t.SavedFileName = fileName;
        return new XmlTools.ObjectWithTimestamp<T>(t, ts);
    }

    public List<XmlTools.ObjectWithTimestamp<T>> ReadAllEntries()
    {
        var res = new List<XmlTools.ObjectWithTimestamp<T>>();
        try
        {
            // Creating the folder first lets an empty store return an empty list instead of
            // throwing. A file that fails to parse is reported with its path and skipped, while a
            // folder-level failure is reported with a null path.
            Directory.CreateDirectory(this.Folder);
            foreach (var f in Directory.GetFiles(this.Folder, "*" + this.extension))
            {
                try
                {
                    res.Add(LoadEntry(f));
                }
                catch (Exception ex)
                {
                    consoleErrorHandler?.Invoke(f, ex);
                }
            }
        }
        catch (Exception ex)
        {
            consoleErrorHandler?.Invoke(null, ex);
        }
        return res;
    }

    public T[] GetAll()
    {
        var f = ReadAllEntries();

        // The negated comparison sorts in descending order, so the most recently written entry
        // comes first.
        f.Sort((a, b) => -a.Timestamp.CompareTo(b.Timestamp));

        var res = new T[f.Count];
        for (int i = 0; i < res.Length; i++)
            res[i] = f[i].Object;
        return res;
    }
    string GetFilePath(string name)
    {
        Directory.CreateDirectory(this.Folder);
        var chars = name.ToCharArray();
        for(int i = 0; i < chars.Length; i++)
        {
            // Path separators, wildcards, brackets, colons, at-signs and dots become underscores,
            // so "a/b.c" with extension ".xml" gives "a_b_c.xml". Distinct names can therefore map
            // to the same file.
            if ("/\\@:<>*?[].".IndexOf(chars[i]) != -1)
                chars[i] = '_';
        }
        return Path.Combine(this.Folder, new string(chars) + this.extension);
    }

    public bool TrySave(T item, Action<Exception> errorHandler)
    {
        try
        {
            if (item.SavedFileName == null)
                item.SavedFileName = GetFilePath(nameGetter(item));
            XmlTools.SaveObject(item, item.SavedFileName);
            return true;
        }
        catch (Exception ex) when (errorHandler != null)
        {
            errorHandler(ex);
            return false;
        }
    }

    public T TryLoad(string name)
    {
        try
        {
            var fileName =  GetFilePath(name);
            if(File.Exists(fileName))
                return LoadEntry(fileName).Object;
        }
        catch
        {
        }
        // Any failure, including a parse error, ends here with null, the same as a missing file.
        return null;
    }
}
