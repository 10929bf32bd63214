/*
 * Defines an empty attribute with no data, which is also applied to itself.
 */
using System;

[Marker]
internal sealed class MarkerAttribute : Attribute
{
    public MarkerAttribute()
    {
    }
}
