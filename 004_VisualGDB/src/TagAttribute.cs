/*
 * An empty attribute that acts only as a marker.
 */
using System;

public class TagAttribute : Attribute
{
	public TagAttribute()
		: base()
	{
	}
}
