using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using CppProjectEngine.Interfaces;

namespace GalleRio.CppEngine
{
  /// <summary>
  /// Holds one ordered list of compiler flags; equality and hashing go by content, so two chunks
  /// built from equal flag lists are interchangeable as keys.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude=true, ApplyToMembers = true)]
  public class CompilerFlagChunkForCodeSense
  {
    public readonly string[] Flags;
    private int? _CachedHashCode = null;

    /// <summary>
    /// Ordinal element-by-element comparison; order matters, so {"-O2","-g"} differs from
    /// {"-g","-O2"}. Two nulls are equal, one null never equals an array, even an empty one.
    /// </summary>
    public  static bool ArraysEqual (string[] left, string[] right)
    {
      if (left == null || right == null)
        return left == null && right == null; 
      if(left.Length != right.Length)
        return false;
      for (int i = 0; i < left.Length; i++)
      {
        if (left[i] != right[i])
          return false;
      }
      return true;
    }

    /// <summary>
    /// When left is null and right is not, this calls right.Equals(null), which is true for an
    /// empty chunk, so a null chunk equals an empty one.
    /// </summary>
    public static bool Equals(CompilerFlagChunkForCodeSense left, CompilerFlagChunkForCodeSense right)
    {
      if(left == null && right == null)
        return true;
      if (left != null)
        return left.Equals(right);
      else
        return right.Equals(left);
    }

    public CompilerFlagChunkForCodeSense(IEnumerable<string> flags)
    {
      // A null sequence becomes an empty array, so Flags is never null after any constructor here.
      Flags = flags == null ? null : flags.ToArray();
      if (Flags == null)
        Flags = new string[0];
    }

    /// <summary>
    /// Builds left followed by right's flags; either side may be null and counts as empty.
    /// </summary>
    public CompilerFlagChunkForCodeSense(string[] left, CompilerFlagChunkForCodeSense right)
    {
      string[] l = left;
      if (left == null) l = new string[0];
      var r = right == null ? null : right.Flags;
      if (r == null)
        r = new string[0];
      Flags = l.Concat(r).ToArray();
    }

    /// <summary>
    /// Builds left's flags followed by right; either side may be null and counts as empty.
    /// </summary>
    public CompilerFlagChunkForCodeSense(CompilerFlagChunkForCodeSense left, string[] right)
    {
      var l = left == null ? null : left.Flags;
      if (l == null)
        l = new string[0];
      Flags = l.Concat(right ?? new string[0]).ToArray();
    }

    /// <summary>
    /// The hash is computed once and cached, so Flags must not be modified in place after the first
    /// call or the cached value goes stale.
    /// </summary>
    public override int GetHashCode()
    {
      if (!_CachedHashCode.HasValue)
      {
        // Each flag's hash is multiplied by a weight that grows by a factor of 7 per position (91,
        // 637, 4459, ...), so the same flags in a different order usually hash differently.
        // Overflow wraps silently in the default unchecked context.
        int ret = 0, val = 13;
        if (Flags != null)
          foreach (var flag in Flags)
            ret ^= flag.GetHashCode() * (val = val * 7);
        _CachedHashCode = ret;
      }
      return _CachedHashCode.Value;
    }

    public bool IsEmpty
    {
      get { return Flags == null || Flags.Length == 0; }
    }

    /// <summary>
    /// A null argument counts as equal when this chunk is empty, so a null chunk and an empty one
    /// are treated alike.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (object.ReferenceEquals(this, obj)) 
        return true;
      if (obj == null)
        return IsEmpty;
      CompilerFlagChunkForCodeSense right = obj as CompilerFlagChunkForCodeSense;
      if (right != null)
      {
        // This is a cheap early rejection. Equal hashes still need the full array comparison
        // below.
        if (this.GetHashCode() != right.GetHashCode()) return false;
        if (!ArraysEqual(Flags, right.Flags)) return false;
        return true;
      }
      return false;
    }

    public CompilerFlagsForCodeSense ToFlagCollection()
    {
      return new CompilerFlagsForCodeSense(this);
    }
  }

  public enum AutoDiscoveredDirectoryType
  {
    Invalid,

    /// <summary>
    /// A specified file relative to the project used by the customer.
    /// This option is only supported on the local file system and the data source must be a Windows path relative to the solution.
    /// </summary>
    RelativeToProject,

    /// <summary>
    /// A specific file or folder that can be represented as an absolute path or one relative to the user's AppData folder.
    /// </summary>
    GenericAbsoluteOrFromAppdata,

    /// <summary>
    /// A path relative to the sysroot directory, for cross-compilers on Linux. The invalid case is when cross-compiler  does not specify a local directory to get sysroot from.
    /// </summary>
    FromSysroot,

    /// <summary>
    /// A path relative to the toolchain directory, for cross-compilers on Windows. The invalid case is when cross-compiler does not specify a local directory to get toolchain dir from.
    /// </summary>
    FromToolchainDirectory,

    /// <summary>
    /// A path relative to a remote repository URL. You need to provide an IRemoteFileLocator instance
    /// which will recognize such URLs.
    /// </summary>
    RemoteURL,
  }

  public enum HeaderDiscoveryCancelMode
  {
    StopActiveRun,
    DisableForProject,
    RunInBackground
  }

  public enum ExistingFileReattachingMode
  {
    Never,
    Always,
    WhenSourceFilesChanged
  }

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public enum HeaderDiscoveryMode
  {
    Enabled,
    Silent,
    Disabled,
  }
}
