/*
 * Declares an empty marker attribute that can be applied to classes.
 */
using System;
using Type = System.Type;

// ReSharper disable once InconsistentNaming
[AttributeUsage(AttributeTargets.Class)]
public class ChunkMarkerAttribute : Attribute
{
    public ChunkMarkerAttribute()
    {
    }
}
