/*
 * Class-only attribute that forwards a single name to NamedAttributeBase unchanged.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
[ChunkMarker]
public class ClassTagAttribute : NamedAttributeBase
{
    public ClassTagAttribute(string name) : base(name)
    {
    }
}
