/*
 * Two marker attributes, with no behaviour of their own. BytesAttribute carries a byte array,
 * given either as a single byte or as a whole array.
 */
using System;

[InternalUseOnly]
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event
	  | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
		AllowMultiple = false, Inherited = false)]
sealed class BytesAttribute : Attribute
{
	public readonly byte[] Data;
	public BytesAttribute(byte id)
	{
		Data = new byte[] { id };
	}

	public BytesAttribute(byte[] ids)
	{
		// The caller's array is stored as is, not copied, so later changes to it show through
		// Data.
		Data = ids;
	}
}

[InternalUseOnly]
sealed class InternalMarkerAttribute4 : Attribute
{
	public InternalMarkerAttribute4()
		: base()
	{
	}
}
