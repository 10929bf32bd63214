/*
 * Keeps objects of one type as separate files with a fixed extension in one directory. Loading
 * reads every matching file, records its last write time and returns the objects newest first. A
 * file that fails to load is passed to the optional handler and skipped. Saving reuses the path an
 * object was loaded from, or builds one from the key function with unsafe characters replaced.
 * Lookup by key uses the same path rule, so saved objects can be found again by that key.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BSPEngine
{
  public class SerializableObjectCollection<_Ty>
    where _Ty : XmlTools.SerializableObjectWithFileNameTracking
  {
    readonly string _FileExtension;
    public readonly string Directory;
    readonly XmlTools.FileExceptionHandler _ExceptionHandler;
    readonly Func<_Ty, string> _ComputeFileNameKey;

    public SerializableObjectCollection(string directory, string fileExtension, Func<_Ty, string> computeFileNameKey, XmlTools.FileExceptionHandler exceptionHandler = null)
    {
      this.Directory = directory;
      this._FileExtension = fileExtension;
      this._ExceptionHandler = exceptionHandler;
      this._ComputeFileNameKey = computeFileNameKey;
    }

    /// <summary>
    /// Setting SavedFileName here makes a later Save overwrite this same file rather than build a
    /// new path.
    /// </summary>
    XmlTools.ObjectWithTimestamp<_Ty> LoadSingleObject(string fullPath)
    {
      var writeTime = File.GetLastWriteTimeUtc(fullPath);
      var obj = XmlTools.LoadObject<_Ty>(fullPath);
      obj.SavedFileName = fullPath;
      return new XmlTools.ObjectWithTimestamp<_Ty>(obj, writeTime);
    }

    public List<XmlTools.ObjectWithTimestamp<_Ty>> LoadUnsorted()
    {
      var unsortedResult = new List<XmlTools.ObjectWithTimestamp<_Ty>>();
      try
      {
        // Creating the directory first keeps GetFiles from throwing when nothing has been saved
        // yet.
        System.IO.Directory.CreateDirectory(this.Directory);

        foreach (var fullPath in System.IO.Directory.GetFiles(this.Directory, "*" + this._FileExtension))
        {
          try
          {
            unsortedResult.Add(LoadSingleObject(fullPath));
          }
          catch (Exception e)
          {
            if (_ExceptionHandler != null)
              _ExceptionHandler(fullPath, e);
          }
        }
      }
      catch (Exception e)
      {
        // A null path marks a directory-level failure; files loaded before it are still returned.
        if (_ExceptionHandler != null)
          _ExceptionHandler(null, e);
      }
      return unsortedResult;
    }

    public _Ty[] LoadAll()
    {
      var list = LoadUnsorted();

      // Show newest object first. When saving, the date gets updated so that the
      // user's last object gets shown first. 
      list.Sort((a, b) => -a.Timestamp.CompareTo(b.Timestamp));

      // Transfer results into array.
      var result = new _Ty[list.Count];
      for (int i = 0; i < result.Length; ++i)
        result[i] = list[i].Object;

      return result;
    }

    string ComputeSavePathForObject(string nameBase)
    {
      var dataDirectory = Directory;
      System.IO.Directory.CreateDirectory(dataDirectory);
      Char[] chars = nameBase.ToCharArray();
      // For example, "a/b.c" becomes "a_b_c" before the extension is appended.
      const string invalid = @"/\@:<>*?[].";
      for (int i = 0; i < chars.Length; ++i)
      {
        if (invalid.IndexOf(chars[i]) != -1)
          chars[i] = '_';
      }
      return Path.Combine(dataDirectory, new String(chars) + _FileExtension);
    }

    public bool Save(_Ty obj, Action<Exception> exceptionHandler)
    {
      try
      {
        if (obj.SavedFileName == null)
        {
          obj.SavedFileName = ComputeSavePathForObject(_ComputeFileNameKey(obj));
        }
        XmlTools.SaveObject(obj, obj.SavedFileName);
        return true;
      }
      catch (Exception e)
      when (exceptionHandler != null)
      {
        exceptionHandler(e);
        return false;
      }
    }

    public _Ty TryGetOverriddenObject(string nameKey)
    {
      try
      {
        var filePath = ComputeSavePathForObject(nameKey);
        if (System.IO.File.Exists(filePath))
          return LoadSingleObject(filePath).Object;
      }
      catch
      {
      }
      return null;
    }
  }
}
