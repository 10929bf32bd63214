/*
 * Two immutable generic pair classes that hold two values, set once in the constructor, and
 * compare by value. Each is sealed, so Equals matches only the same closed type, then compares the
 * first field and the second through the default equality comparers. The hash combines both field
 * hashes the same way, so equal pairs hash alike, and ToString prints both fields by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class ParentChild<T0, T1>
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 _Parent_;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _Child_;

	public T0 Parent
	{
		get
		{
			return _Parent_;
		}
	}

	public T1 Child
	{
		get
		{
			return _Child_;
		}
	}

	[DebuggerHidden]
	public ParentChild(T0 parent, T1 child)
	{
		_Parent_ = parent;
		_Child_ = child;
	}

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		ParentChild<T0, T1> other = obj as ParentChild<T0, T1>;
		// The operator is not overloaded here, so this is a reference check that short-circuits
		// comparing an instance with itself.
		if (this == other)
		{
			return true;
		}
		if (other != null && EqualityComparer<T0>.Default.Equals(_Parent_, other._Parent_))
		{
			return EqualityComparer<T1>.Default.Equals(_Child_, other._Child_);
		}
		return false;
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// The seed product sits in unchecked because a constant expression that overflows int
		// would otherwise fail to compile.
		return ((unchecked(-1122313160 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(_Parent_)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(_Child_));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		// Doubled braces print literal braces and null fields print as empty, so parent 1 and
		// child "a" give { Parent = 1, Child = a }.
		return String.Format(null, "{{ Parent = {0}, Child = {1} }}", new object[2]
		{
            _Parent_ != null ? _Parent_.ToString() : null,
            _Child_ != null ? _Child_.ToString() : null
		});
	}
}

internal sealed class AreaSize<T1, T2>
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 _Area_;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 _Size_;

	public T1 Area
	{
		get
		{
			return _Area_;
		}
	}

	public T2 Size
	{
		get
		{
			return _Size_;
		}
	}

	[DebuggerHidden]
	public AreaSize(T1 area, T2 size)
	{
		_Area_ = area;
		_Size_ = size;
	}

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		AreaSize<T1, T2> other = obj as AreaSize<T1, T2>;
		if (this == other)
		{
			return true;
		}
		if (other != null && EqualityComparer<T1>.Default.Equals(_Area_, other._Area_))
		{
			return EqualityComparer<T2>.Default.Equals(_Size_, other._Size_);
		}
		return false;
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		return ((unchecked(-1988463294 * -1521134295) + EqualityComparer<T1>.Default.GetHashCode(_Area_)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(_Size_));
	}

	[DebuggerHidden]
	public override string ToString()
	{
		return String.Format(null, "{{ Area = {0}, Size = {1} }}", new object[2]
		{
            _Area_ != null ? _Area_.ToString() : null,
            _Size_ != null ? _Size_.ToString() : null
		});
	}
}
