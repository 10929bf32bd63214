using System;

// ReSharper disable once InconsistentNaming
[AttributeUsage(AttributeTargets.Method)]
public class ProvidesChunkAttribute : Attribute
{
    public ProvidesChunkAttribute()
    {
    }
}
