/*
 * Declares two empty attribute classes, each marked with the first attribute.
 */
using System;

[SourceMarker]
internal sealed class SourceMarkerAttribute : Attribute
{
	public SourceMarkerAttribute()
	{
	}
}

[SourceMarker]
internal sealed class InternalMarkerAttribute3 : Attribute
{
	public InternalMarkerAttribute3()
	{
	}
}
