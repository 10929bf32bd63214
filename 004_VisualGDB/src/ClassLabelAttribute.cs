/*
 * Class-only attribute that hands its name string to NamedAttributeBase.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
[ChunkMarker]
public class ClassLabelAttribute : NamedAttributeBase
{
    public ClassLabelAttribute(string name) : base(name)
    {
    }
}
