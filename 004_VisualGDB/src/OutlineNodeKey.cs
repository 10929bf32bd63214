/// <summary>
/// A span of a file in byte offsets, as the code-sense engine reports it (a skipped preprocessor
/// range, a declaration). Two keys with the same span are equal, so a key finds its node again
/// after the outline is rebuilt.
/// </summary>
public struct OutlineNodeKey : System.IEquatable<OutlineNodeKey>
{
	public int StartOffset;
	public int Length;

	public int EndOffset => StartOffset + Length;

	public static OutlineNodeKey Create(int startOffset, int endOffset)
	{
		return new OutlineNodeKey { StartOffset = startOffset, Length = endOffset - startOffset };
	}

	public bool Equals(OutlineNodeKey other)
	{
		return StartOffset == other.StartOffset && Length == other.Length;
	}

	public override bool Equals(object obj)
	{
		return obj is OutlineNodeKey other && Equals(other);
	}

	public override int GetHashCode()
	{
		return StartOffset * 397 ^ Length;
	}

	public override string ToString()
	{
		return string.Format("{0}..{1}", StartOffset, EndOffset);
	}
}
