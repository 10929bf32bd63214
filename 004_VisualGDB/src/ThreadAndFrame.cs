/*
 * Identifies a stack frame by thread index and frame index, with value equality over both indices,
 * tuple deconstruction and a readable ToString.
 */
using System;
using System.Text;
using System.Collections.Generic;

public struct ThreadAndFrame : IEquatable<ThreadAndFrame>
{
	public ThreadAndFrame(int threadIndex, int frameIndex)
		: this()
	{
		ThreadIndex = threadIndex;
		FrameIndex = frameIndex;
	}

	public int ThreadIndex { get; set; }
	public int FrameIndex{ get; set; }

	/// <summary>
	/// Lets callers write var (t, f) = value;
	/// </summary>
	public void Deconstruct(out int threadIndex, out int frameIndex)
	{
		threadIndex = ThreadIndex;
		frameIndex = FrameIndex;
	}
	
	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();

		builder.Append("ThreadAndFrame");
		builder.Append(" { ");
		// AddAttributes returns true, so the output is, for example, "ThreadAndFrame { ThreadIndex
		// = 1, FrameIndex = 2 }".
		if (AddAttributes(builder))
			builder.Append(' ');

		builder.Append('}');

		return builder.ToString();
	}

	bool AddAttributes(StringBuilder builder)
	{
		builder.Append("ThreadIndex = ");
		builder.Append(ThreadIndex.ToString());
		builder.Append(", FrameIndex = ");
		builder.Append(FrameIndex.ToString());
		return true;
	}
	
	public override int GetHashCode()
	{
		// Arithmetic wraps on overflow; for (1, 2) the hash is 1 * -1521134295 + 2 = -1521134293.
		unchecked
		{
			int hash = EqualityComparer<int>.Default.GetHashCode(ThreadIndex);
			hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(FrameIndex);
		
			return hash;
		}
	}
	

	public override bool Equals(object obj)
	{
		// Null or non-ThreadAndFrame objects give false before any unboxing.
		return (obj is ThreadAndFrame) && Equals((ThreadAndFrame)obj);
	}

	public bool Equals(ThreadAndFrame other)
	{
		return true
			&& EqualityComparer<int>.Default.Equals(ThreadIndex, other.ThreadIndex)
			&& EqualityComparer<int>.Default.Equals(FrameIndex, other.FrameIndex);
	}

	public static bool operator!=(ThreadAndFrame lhs, ThreadAndFrame rhs)
	{
		return !(lhs == rhs);
	}
	
	public static bool operator==(ThreadAndFrame lhs, ThreadAndFrame rhs)
	{
		return lhs.Equals(rhs);
	}
}
