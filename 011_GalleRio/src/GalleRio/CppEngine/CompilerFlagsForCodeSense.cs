/*
 * Holds an ordered list of compiler flag chunks with value equality, so two instances built from
 * equal chunks in the same order compare equal. Concat returns a new instance instead of changing
 * this one. The hash is computed once and cached, so the chunk array must not change after it is
 * first hashed.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace GalleRio.CppEngine
{
  /// <summary>
  /// Flags known at configuration time that define symbol visibility in a project file.
  /// </summary>
  public class CompilerFlagsForCodeSense
  {
    public readonly CompilerFlagChunkForCodeSense[] Sets;
    private int? _CachedHashCode = null;
    public bool IsEmpty
    { 
      get { return Sets.Length == 0; }
    }
    public CompilerFlagsForCodeSense(params CompilerFlagChunkForCodeSense[] sets)
    {
      Sets = sets ?? new CompilerFlagChunkForCodeSense[0];
    }

    public string[] AllFlags
    {
      get
      {
        var list = new List<string>();
        foreach (var set in Sets)
          list.AddRange(set.Flags);
        return list.ToArray();
      }
    }

    public override int GetHashCode()
    {
      if (!_CachedHashCode.HasValue)
      {
        int ret = 0;
        if (Sets != null)
          foreach (var set in Sets)
            ret = ret * 123 ^ set.GetHashCode() * 456;
        _CachedHashCode = ret;
      }
      return _CachedHashCode.Value;
    }

    public override bool Equals(object obj)
    {
      if (object.ReferenceEquals(this, obj))
        return true;
      // A null argument is treated as the empty flag set.
      if (obj == null)
        return IsEmpty;
      CompilerFlagsForCodeSense right = obj as CompilerFlagsForCodeSense;
      if (right != null)
      {
        // Unequal cached hashes reject most mismatches before the chunk-by-chunk comparison.
        if (this.GetHashCode() != right.GetHashCode()) return false;
        if (this.Sets.Length != right.Sets.Length) return false;

        for(int i = 0; i < this.Sets.Length;i++)
          if(!this.Sets[i].Equals(right.Sets[i]))
            return false;

        return true;
      }
      return false;
    }

    public CompilerFlagsForCodeSense Concat(CompilerFlagChunkForCodeSense right)
    {
      CompilerFlagChunkForCodeSense[] ret = new CompilerFlagChunkForCodeSense[Sets.Length + 1];
      for (int i = 0; i < Sets.Length; i++)
        ret[i] = Sets[i];
      ret[Sets.Length] = right;
      return new CompilerFlagsForCodeSense(ret);
    }

    /// <summary>
    /// Flattens the chunks in order. For example, chunks [a,b] and [c] give one chunk [a,b,c].
    /// </summary>
    public CompilerFlagChunkForCodeSense MergeToSingleSet()
    {
      return new CompilerFlagChunkForCodeSense(AllFlags);
    }
  }
}
